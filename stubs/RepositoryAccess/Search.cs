// Stands in for the repository client library's search (Obnevio.RepositoryAccess.Search, SearchResultListing,
// SearchListingSettings, ContextHit, ContextHitListing, RankedSearchHit, HitType, SearchExecutionMode,
// SearchStatus). It runs the query the callers build over the in-process RepositoryStore: entry names, field
// values, page text, annotation text, templates and folders, joined with &, | and parentheses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Obnevio.RepositoryAccess.Common;

namespace Obnevio.RepositoryAccess
{
    /// <summary>Where a search hit was found. Names the callers use for the same place share a value.</summary>
    public enum HitType
    {
        Text = 0, EDocument = 1,
        NameHit = 2,
        Field = 3, FieldHit = Field, FieldValueHit = Field,
        StickyNote = 4, NoteHit = StickyNote, Annotation = StickyNote,
        Callout = 5, CalloutHit = Callout,
        TextBox = 6, Textbox = TextBox, TextboxHit = TextBox,
    }

    public enum SearchExecutionMode { Conventional, Stream }

    public enum SearchStatus { NotStarted, Running, Finished }

    [Flags]
    public enum RankedSearchHitOptions { None = 0, IncludeContextHits = 1 }

    /// <summary>One place where a search matched: a page line, the name, a field value or an annotation.</summary>
    public partial class ContextHit
    {
        public HitType HitType { get; internal set; }
        public int PageNumber { get; internal set; }
        public int PageOffset { get; internal set; }
        public int AnnotationId { get; internal set; }
        public string Context { get; internal set; }
        public int Highlight1Offset { get; internal set; }
        public int Highlight1Length { get; internal set; }
        public int Highlight2Offset { get; internal set; }
        public int Highlight2Length { get; internal set; }
        public int EdocHitCount { get; internal set; }
        public string FieldName { get; internal set; }
    }

    /// <summary>The hits of one entry, numbered from 1.</summary>
    public partial class ContextHitListing : IDisposable, IEnumerable<ContextHit>
    {
        public IEnumerator<ContextHit> GetEnumerator() => hits.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        readonly List<ContextHit> hits;
        internal ContextHitListing(List<ContextHit> hits) { this.hits = hits; }
        public int RowCount => hits.Count;
        public int ContextHitCount => hits.Count;
        public ContextHit GetContextHit(int row) => hits[row - 1];
        public void GetContextHits(int startRow, int pageSize) { }
        public void ClearCache() { }
        public void Dispose() { }
    }

    public partial class SearchListingSettings : EntryListingBaseSettings
    {
        public SearchListingSettings() { SortColumn = null; GroupByEntryType = false; }
    }

    /// <summary>The entries a search found, in the order of the settings (by relevance, that is by hit count, when no sort column is set).</summary>
    public partial class SearchResultListing : EntryListingBase
    {
        internal Search Search;
        public Session Session => Search.Session;
        public ContextHitListing GetContextHitListing(int row) => Search.GetContextHitListing(Rows[row - 1].EntryId);
    }

    /// <summary>An entry a search found, with its first hit.</summary>
    public partial class RankedSearchHit
    {
        public int EntryId { get; internal set; }
        public string Name { get; internal set; }
        public EntryType EntryType { get; internal set; }
        public string Extension { get; internal set; }
        public int PageCount { get; internal set; }
        public bool HasText { get; internal set; }
        public DateTime LastModifiedTimeUtc { get; internal set; }
        public int? TemplateId { get; internal set; }
        public int? TemplateColor { get; internal set; }
        public int ContextHitCount { get; internal set; }
        public ContextHit FirstContextHit { get; internal set; }
    }

    public partial class Search : IDisposable
    {
        public Search(Session session) { Session = session; }

        public Session Session { get; }
        public string SearchUuid { get; } = Guid.NewGuid().ToString();
        public string Command { get; set; }
        public SearchExecutionMode ExecutionMode { get; set; }
        public FuzzyType FuzzyType { get; set; }
        public int FuzzyFactor { get; set; }
        public bool IsSearchInRecycleBin { get; set; }
        public bool WillIncludeShortcuts { get; set; }
        public SearchStatus Status { get; private set; } = SearchStatus.NotStarted;

        /// <summary>The entries found and, for each, its hits (in the order found).</summary>
        Dictionary<int, List<ContextHit>> results;

        /// <summary>Runs the search; the in-process repository finishes it before returning.</summary>
        public void BeginRun(bool wait)
        {
            Session.CheckConnected();
            var found = new Dictionary<int, List<ContextHit>>();
            lock (RepositoryStore.Sync)
            {
                var store = Session.Store;
                var query = new QueryParser(Command ?? "", FuzzyType, FuzzyFactor).Parse();
                foreach (var e in store.Entries.Values.Where(x => store.IsAlive(x) != IsSearchInRecycleBin && x.Id != StoreRepository.RootId && Session.CanSee(x)))
                {
                    if (e.Type == EntryType.Shortcut && !WillIncludeShortcuts) continue;
                    var hits = new List<ContextHit>();
                    if (query != null && query(new Candidate(store, e, hits))) found[e.Id] = hits;
                }
            }
            results = found;
            Status = SearchStatus.Finished;
        }

        List<ContextHit> HitsOf(int entryId)
        {
            if (results == null) BeginRun(true);
            List<ContextHit> hits;
            return results.TryGetValue(entryId, out hits) ? hits : new List<ContextHit>();
        }

        public SearchResultListing GetResultListing(SearchListingSettings settings) => GetResultListing(settings, 100);

        public SearchResultListing GetResultListing(SearchListingSettings settings, int pageSize)
        {
            if (results == null) BeginRun(true);
            var listing = new SearchResultListing { Search = this };
            lock (RepositoryStore.Sync)
            {
                var entries = results.Keys.Select(id => Session.Store.Entries[id]).OrderByDescending(e => results[e.Id].Count).ThenBy(e => e.Name);
                settings = settings ?? new SearchListingSettings();
                if (settings.SortColumn == null) { listing.Locale = Session.GetSessionLocale(); listing.Rows = entries.Select(e => ListingBuilder.Row(Session, e)).ToList(); }
                else ListingBuilder.Fill(listing, Session, entries, settings);
            }
            return listing;
        }

        public ContextHitListing GetContextHitListing(int entryId) => new ContextHitListing(HitsOf(entryId));

        public ContextHitListing GetContextHitListing(string entryId, int pageSize) => GetContextHitListing(int.Parse(entryId));
        public ContextHitListing GetContextHitListing(int entryId, int pageSize) => GetContextHitListing(entryId);

        /// <summary>The ids of the fields whose values matched, for an entry (each once, in the order found).</summary>
        public IList<int> GetAllFieldHits(int entryId)
        {
            var names = HitsOf(entryId).Where(h => h.HitType == HitType.Field).Select(h => h.FieldName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            lock (RepositoryStore.Sync) return names.Select(n => Session.Store.Field(n)?.Id ?? 0).Where(id => id != 0).ToList();
        }

        /// <summary>The rectangles of the words that matched on a page.</summary>
        public IList<LfRectangle> GetHitHighlights(int documentId, int pageNumber)
        {
            var rects = new List<LfRectangle>();
            lock (RepositoryStore.Sync)
            {
                var e = Session.Store.TryEntry(documentId);
                if (e == null || pageNumber < 1 || pageNumber > e.Pages.Count) return rects;
                var words = HitsOf(documentId).Where(h => h.HitType == HitType.Text && h.PageNumber == pageNumber)
                    .Select(h => h.Context.Substring(h.Highlight1Offset, h.Highlight1Length)).ToList();
                foreach (var w in PageRenderer.Layout(e.Pages[pageNumber - 1].Text))
                    if (words.Any(m => w.Item1.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0 || m.IndexOf(w.Item1, StringComparison.OrdinalIgnoreCase) >= 0))
                        rects.Add(LfRectangle.FromLTRB(w.Item2.Left, w.Item2.Top, w.Item2.Right, w.Item2.Bottom));
            }
            return rects;
        }

        /// <summary>Fills searchHits with count hits from position start on (by relevance); returns how many it filled.</summary>
        public int GetRankedSearchHits(List<RankedSearchHit> searchHits, int offset, int start, int count, RankedSearchHitOptions options)
        {
            if (results == null) BeginRun(true);
            List<RankedSearchHit> ranked;
            lock (RepositoryStore.Sync)
            {
                var store = Session.Store;
                ranked = results.OrderByDescending(r => r.Value.Count).ThenBy(r => store.Entries[r.Key].Name).Skip(start).Take(count).Select(r =>
                {
                    var e = store.Entries[r.Key];
                    var t = store.Template(e.Template ?? "");
                    return new RankedSearchHit
                    {
                        EntryId = e.Id, Name = e.Name, EntryType = e.Type, Extension = e.Extension, PageCount = e.Pages.Count,
                        HasText = e.Pages.Any(p => p.Text.Length > 0), LastModifiedTimeUtc = e.Modified, TemplateId = t?.Id,
                        TemplateColor = t == null || string.IsNullOrEmpty(t.Color) ? (int?)null : int.Parse(t.Color.TrimStart('#'), NumberStyles.HexNumber),
                        ContextHitCount = r.Value.Count,
                        FirstContextHit = (options & RankedSearchHitOptions.IncludeContextHits) != 0 ? r.Value.FirstOrDefault() : null,
                    };
                }).ToList();
            }
            for (int i = 0; i < ranked.Count; i++)
            {
                if (offset + i < searchHits.Count) searchHits[offset + i] = ranked[i];
                else searchHits.Add(ranked[i]);
            }
            return ranked.Count;
        }

        public void Dispose() { }

        /// <summary>An entry being tested against the query; the terms that match add their hits.</summary>
        class Candidate
        {
            public readonly StoreRepository Store;
            public readonly StoreEntry E;
            public readonly List<ContextHit> Hits;
            public Candidate(StoreRepository store, StoreEntry e, List<ContextHit> hits) { Store = store; E = e; Hits = hits; }
        }

        /// <summary>
        /// Parses the query language the callers write: terms joined by &amp; and |, with parentheses.
        /// Terms: "text" (page text), {LF:Basic~="x", option="DFNAL T"} (D text, F fields, N names, A annotations),
        /// {LF:name="x", Type="DF"}, {[]:[]="x"} (any field), {[Template]:[Field]="x"}, {[Template]},
        /// {LF:LOOKIN="path"}, {LF:templateid=N}, {LF:sticky|callout|textbox="x"}. * and ? are wildcards.
        /// </summary>
        class QueryParser
        {
            readonly string q;
            int pos;
            readonly FuzzyType fuzzy;
            readonly int factor;
            public QueryParser(string query, FuzzyType fuzzy, int factor) { q = query; this.fuzzy = fuzzy; this.factor = factor; }

            /// <summary>The letters a word of that length may differ by under the search's fuzzy setting.</summary>
            int Allowed(int length) => fuzzy == FuzzyType.NumberOfLetters ? factor : fuzzy == FuzzyType.Percentage ? length * factor / 100 : 0;

            static int Distance(string a, string b)
            {
                var d = new int[a.Length + 1, b.Length + 1];
                for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
                for (int j = 0; j <= b.Length; j++) d[0, j] = j;
                for (int i = 1; i <= a.Length; i++)
                    for (int j = 1; j <= b.Length; j++)
                        d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (char.ToLowerInvariant(a[i - 1]) == char.ToLowerInvariant(b[j - 1]) ? 0 : 1));
                return d[a.Length, b.Length];
            }

            public Func<Candidate, bool> Parse()
            {
                SkipSpace();
                if (pos >= q.Length) return null;
                var result = ParseOr();
                return result;
            }

            void SkipSpace() { while (pos < q.Length && char.IsWhiteSpace(q[pos])) pos++; }

            Func<Candidate, bool> ParseOr()
            {
                var left = ParseAnd();
                SkipSpace();
                while (pos < q.Length && q[pos] == '|')
                {
                    pos++;
                    var l = left; var r = ParseAnd();
                    left = c => l(c) | r(c); // both sides run, so each adds its hits
                    SkipSpace();
                }
                return left;
            }

            Func<Candidate, bool> ParseAnd()
            {
                var left = ParseTerm();
                SkipSpace();
                while (pos < q.Length && q[pos] == '&')
                {
                    pos++;
                    var l = left; var r = ParseTerm();
                    left = c => l(c) && r(c);
                    SkipSpace();
                }
                return left;
            }

            Func<Candidate, bool> ParseTerm()
            {
                SkipSpace();
                if (pos >= q.Length) throw new ObnevioRepositoryException(9070, "The search query is incomplete.");
                char ch = q[pos];
                if (ch == '(')
                {
                    pos++;
                    var inner = ParseOr();
                    SkipSpace();
                    if (pos < q.Length && q[pos] == ')') pos++;
                    return inner;
                }
                if (ch == '-' || ch == '!')
                {
                    pos++;
                    var inner = ParseTerm();
                    return c => !inner(new Candidate(c.Store, c.E, new List<ContextHit>()));
                }
                if (ch == '"' || ch == '\'')
                {
                    string text = ReadQuoted();
                    return c => TextHits(c, text, false, Allowed);
                }
                if (ch == '{')
                {
                    int end = FindClose();
                    string body = q.Substring(pos + 1, end - pos - 1);
                    pos = end + 1;
                    return BraceTerm(body);
                }
                int start = pos;
                while (pos < q.Length && !char.IsWhiteSpace(q[pos]) && "()&|".IndexOf(q[pos]) < 0) pos++;
                string word = q.Substring(start, pos - start);
                return c => TextHits(c, word, false, Allowed);
            }

            string ReadQuoted()
            {
                char quote = q[pos++];
                int start = pos;
                while (pos < q.Length && q[pos] != quote) pos++;
                string s = q.Substring(start, pos - start);
                if (pos < q.Length) pos++;
                return s;
            }

            int FindClose()
            {
                bool inQuote = false;
                for (int i = pos + 1; i < q.Length; i++)
                {
                    if (q[i] == '"') inQuote = !inQuote;
                    else if (q[i] == '}' && !inQuote) return i;
                }
                throw new ObnevioRepositoryException(9070, "The search query has an unclosed {.");
            }

            static readonly Regex lfTerm = new Regex(@"^LF:(\w+)\s*(~?=|>=|<=|<|>)\s*(""([^""]*)""|\S+?)\s*(,\s*(\w+)\s*=\s*""([^""]*)"")?\s*$", RegexOptions.IgnoreCase);
            static readonly Regex fieldTerm = new Regex(@"^\[([^\]]*)\]:\[([^\]]*)\]\s*(~?=|>=|<=|<|>)\s*""([^""]*)""\s*$");
            static readonly Regex templateTerm = new Regex(@"^\[([^\]]*)\]\s*$");

            Func<Candidate, bool> BraceTerm(string body)
            {
                Match m = templateTerm.Match(body);
                if (m.Success)
                {
                    string template = m.Groups[1].Value;
                    return c => template.Length == 0 ? c.E.Template != null : string.Equals(c.E.Template, template, StringComparison.OrdinalIgnoreCase);
                }
                m = fieldTerm.Match(body);
                if (m.Success)
                {
                    string template = m.Groups[1].Value, field = m.Groups[2].Value, op = m.Groups[3].Value, value = m.Groups[4].Value;
                    return c => (template.Length == 0 || string.Equals(c.E.Template, template, StringComparison.OrdinalIgnoreCase)) && FieldHits(c, field, op, value);
                }
                m = lfTerm.Match(body);
                if (!m.Success) throw new ObnevioRepositoryException(9070, "The search term {" + body + "} is not understood.");
                string name = m.Groups[1].Value.ToLowerInvariant();
                string val = m.Groups[4].Success && m.Groups[3].Value.StartsWith("\"") ? m.Groups[4].Value : m.Groups[3].Value;
                string optName = m.Groups[6].Value.ToLowerInvariant(), optValue = m.Groups[7].Value;
                switch (name)
                {
                    case "basic":
                        {
                            string options = optName == "option" ? optValue.ToUpperInvariant() : "DFN";
                            bool partial = options.Contains("L") || options.Contains("T");
                            string pattern = partial && !val.Contains("*") ? "*" + val + "*" : val;
                            return c =>
                            {
                                bool any = false;
                                if (options.Contains("N")) any |= NameHit(c, pattern);
                                if (options.Contains("F")) any |= FieldHits(c, "", "=", pattern);
                                if (options.Contains("D")) any |= TextHits(c, val, partial, Allowed);
                                if (options.Contains("A")) any |= AnnotationHits(c, pattern);
                                return any;
                            };
                        }
                    case "name":
                        {
                            string types = optName == "type" ? optValue.ToUpperInvariant() : "DFS";
                            return c => TypeMatches(c.E, types) && NameHit(c, val);
                        }
                    case "lookin":
                        return c =>
                        {
                            var folder = c.Store.ByPath(val);
                            return folder != null && folder.Id != c.E.Id && IsBelow(c.Store, c.E, folder.Id);
                        };
                    case "templateid":
                        {
                            int id = int.Parse(val, CultureInfo.InvariantCulture);
                            return c => id == 0 ? c.E.Template == null : c.Store.Template(c.E.Template ?? "")?.Id == id;
                        }
                    case "sticky": case "callout": case "textbox":
                        return c => AnnotationHits(c, val);
                    case "id":
                        return c => c.E.Id.ToString(CultureInfo.InvariantCulture) == val;
                    default:
                        throw new ObnevioRepositoryException(9070, "The search term LF:" + m.Groups[1].Value + " is not supported.");
                }
            }

            static bool IsBelow(StoreRepository store, StoreEntry e, int folderId)
            {
                if (folderId == StoreRepository.RootId) return true;
                for (var cur = store.TryEntry(e.ParentId); cur != null; cur = cur.Id == StoreRepository.RootId ? null : store.TryEntry(cur.ParentId))
                    if (cur.Id == folderId) return true;
                return false;
            }

            static bool TypeMatches(StoreEntry e, string types) =>
                e.Type == EntryType.Document && types.Contains("D") || e.IsFolder && types.Contains("F") || e.Type == EntryType.Shortcut && (types.Contains("S") || types.Contains("B"));

            static Regex Wildcard(string pattern) =>
                new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

            static bool NameHit(Candidate c, string pattern)
            {
                if (!Wildcard(pattern).IsMatch(c.E.Name)) return false;
                string plain = pattern.Trim('*');
                int at = plain.Length == 0 ? 0 : Math.Max(0, c.E.Name.IndexOf(plain, StringComparison.OrdinalIgnoreCase));
                c.Hits.Add(new ContextHit { HitType = HitType.NameHit, Context = c.E.Name, Highlight1Offset = at, Highlight1Length = plain.Length });
                return true;
            }

            static bool FieldHits(Candidate c, string field, string op, string pattern)
            {
                bool any = false;
                foreach (var f in c.E.Fields)
                {
                    if (field.Length > 0 && !string.Equals(f.Key, field, StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (string v in f.Value)
                    {
                        if (!Compare(v, op, pattern)) continue;
                        any = true;
                        string plain = pattern.Trim('*');
                        c.Hits.Add(new ContextHit { HitType = HitType.Field, FieldName = f.Key, Context = v, Highlight1Offset = Math.Max(0, v.IndexOf(plain, StringComparison.OrdinalIgnoreCase)), Highlight1Length = Math.Min(plain.Length, v.Length) });
                    }
                }
                return any;
            }

            static bool Compare(string value, string op, string pattern)
            {
                if (op == "=" || op == "~=") return Wildcard(pattern).IsMatch(value);
                int cmp;
                double a, b;
                DateTime da, db;
                if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out a) && double.TryParse(pattern, NumberStyles.Float, CultureInfo.InvariantCulture, out b)) cmp = a.CompareTo(b);
                else if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out da) && DateTime.TryParse(pattern, CultureInfo.InvariantCulture, DateTimeStyles.None, out db)) cmp = da.CompareTo(db);
                else cmp = string.Compare(value, pattern, StringComparison.OrdinalIgnoreCase);
                switch (op)
                {
                    case ">": return cmp > 0;
                    case ">=": return cmp >= 0;
                    case "<": return cmp < 0;
                    default: return cmp <= 0;
                }
            }

            /// <summary>Each line of page text that holds the words (all of them, in any case) is a hit.</summary>
            static bool TextHits(Candidate c, string text, bool partial, Func<int, int> allowed)
            {
                var words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(w => w.Trim('*')).Where(w => w.Length > 0).ToList();
                if (words.Count == 0) return false;
                bool any = false;
                for (int p = 0; p < c.E.Pages.Count; p++)
                {
                    string[] lines = c.E.Pages[p].Text.Split('\n');
                    int offset = 0;
                    foreach (string line in lines)
                    {
                        int at = WordAt(line, words[0], partial, allowed);
                        if (at >= 0 && words.All(w => WordAt(line, w, partial, allowed) >= 0))
                        {
                            any = true;
                            c.Hits.Add(new ContextHit { HitType = HitType.Text, PageNumber = p + 1, PageOffset = offset + at, Context = line, Highlight1Offset = at, Highlight1Length = words[0].Length });
                        }
                        offset += line.Length + 1;
                    }
                }
                return any;
            }

            static int WordAt(string line, string word, bool partial, Func<int, int> allowed)
            {
                int slack = allowed(word.Length);
                if (slack > 0)
                    foreach (Match m in Regex.Matches(line, @"[\p{L}\p{N}]+"))
                        if (Distance(m.Value, word) <= slack) return m.Index;
                for (int at = line.IndexOf(word, StringComparison.OrdinalIgnoreCase); at >= 0; at = line.IndexOf(word, at + 1, StringComparison.OrdinalIgnoreCase))
                {
                    bool startOk = at == 0 || !char.IsLetterOrDigit(line[at - 1]);
                    bool endOk = at + word.Length == line.Length || !char.IsLetterOrDigit(line[at + word.Length]);
                    if (partial || startOk && endOk) return at;
                }
                return -1;
            }

            static bool AnnotationHits(Candidate c, string pattern)
            {
                bool any = false;
                var re = Wildcard(pattern.Contains("*") ? pattern : "*" + pattern + "*");
                for (int p = 0; p < c.E.Pages.Count; p++)
                    foreach (var a in c.E.Pages[p].Annotations.Where(a => a.Text != null && re.IsMatch(a.Text)))
                    {
                        any = true;
                        c.Hits.Add(new ContextHit { HitType = HitType.StickyNote, PageNumber = p + 1, AnnotationId = a.Id, Context = a.Text, Highlight1Length = a.Text.Length });
                    }
                return any;
            }
        }
    }
}
