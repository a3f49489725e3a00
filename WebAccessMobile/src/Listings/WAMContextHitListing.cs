/*
 * Wraps the context-hit listing that a Search produces for one document and turns each hit into a
 * serializable Row of keyed values. CreateInternalListing asks the Search for hits in the stored
 * document, using a device-dependent page size. The Row constructor reads hit i from that listing
 * and copies its type flags, page number, annotation id, highlight offsets and line text, both
 * flat on the row and inside a nested HitContents dictionary. Two static factories build rows that
 * don't come from the listing: one for a match in an entry's name, one for a field value match.
 * Dispose releases the internal listing.
 */
using System;
using Obnevio.RepositoryAccess;
using System.Web.SessionState;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileCommon.Connection;
using System.Web;
using Obnevio.WebAccessMobileResources;
using Obnevio.WebAccessMobile.Helper;

namespace Obnevio.WebAccessMobile.Listings
{
    [Serializable]
    public class WAMContextHitListing : HitListing<WAMContextHitListing.Row>
    {
        /// <summary>
        /// The search and document are fixed at construction; every listing-backed hit row comes
        /// from this search's hits within this one document.
        /// </summary>
        Search m_search;
        DocumentInfo m_document;

        public WAMContextHitListing(string repoName, Search search, DocumentInfo document, HttpSessionState session)
            : base(repoName, session)
        {
            this.m_search = search;
            this.m_document = document;
            this.sesson = session;
            WebAccessMobileSession webSession = WebAccessMobileSession.GetSessionObject(session);
            // The repository is resolved by name from the connection manager in the user's web
            // session.
            repo = webSession.ConnectionManager.GetRepositoryByName(repoName);
        }

        /// <summary>
        /// Nulls the listing after disposing it, so calling Dispose again does nothing.
        /// </summary>
        public override void Dispose()
        {
            if (m_listing != null)
            {
                m_listing.Dispose();
            }
            m_listing = null;
        }

        protected override void CreateInternalListing()
        {
            // The page size follows the device type the same way as in the search result listing:
            // PAGE_SIZE_IPAD for non-web devices, PAGE_SIZE for web.
            if (WAMConnectionManager.GetDeviceType(HttpContext.Current.Request) != (int)Obnevio.WebAccessMobile.Model.DeviceType.Computer)
                m_listing = m_search.GetContextHitListing(m_document.Id, PAGE_SIZE_IPAD);
            else
                m_listing = m_search.GetContextHitListing(m_document.Id, PAGE_SIZE);
        }

        /// <summary>
        /// Each row reads its hit from m_listing by index i.
        /// </summary>
        protected override HitListing<WAMContextHitListing.Row>.Row CreateRow(string repoName, int i)
        {
            return new Row(repoName, i, this);
        }

        protected override void CreateInternalListingFiltered(int filter)
        {
        }

        #region internal source-code

        /// <summary>
        /// Row values live in a keyed dictionary, and the typed properties below read them back by
        /// the key constants. WAMAdvancedSearchListing reads both the flat values and the nested
        /// Contents from its first hit row.
        /// </summary>
        public class Row : HitListing<WAMContextHitListing.Row>.Row
        {
            private const string keyHitContents = "HitContents";
            private const string keyHitType = "HitType";
            private const string keyHitTypeRaw = "HitTypeRaw";
            private const string keyPageNum = "PageNum";
            private const string keyAnnID = "AnnID";
            private const string keyLineText = "LineText";
            private const string keyFieldName = "FieldName";
            private const string keyFieldValue = "FieldValue";
            private const string keyFirstHighlightStart = "FirstHighlightStart";
            private const string keyFirstHighlightLength = "FirstHighlightLength";
            private const string keySecondHighlightStart = "SecondHighlightStart";
            private const string keySecondHighlightLength = "SecondHighlightLength";
            private const string keyFieldValueStartIndex = "FieldValueStartIndex";
            private const string keyFieldValueEndIndex = "FieldValueEndIndex";
            private const string keyEntryNameStartIndex = "EntryNameStartIndex";
            private const string keyEntryNameEndIndex = "EntryNameEndIndex";
            private const string keyIsTextHit = "IsTextHit";
            private const string keyIsCalloutHit = "IsCalloutHit";
            private const string keyIsStickyNoteHit = "IsStickyNoteHit";
            private const string keyIsTextBoxHit = "IsTextBoxHit";
            private const string keyIsFieldHit = "IsFieldHit";
            private const string keyIsEntryNameHit = "IsEntryNameHit";
            private const string keyOffsetOfOutputLineWithinPage = "OffsetOfOutputLineWithinPage";

            /// <summary>
            /// Nested dictionary stored under HitContents on a row. It carries the hit type as a
            /// display label and, depending on how it was built, context data with the raw enum,
            /// entry name indices, or a field name and value.
            /// </summary>
            public class HitContents : SerializableDictionary<string, object>
            {
                public string FieldName
                {
                    get
                    {
                        return (this[keyFieldName] as string);
                    }
                }

                public string FieldValue
                {
                    get
                    {
                        return (this[keyFieldValue] as string);
                    }
                }

                public HitContents(ContextHit hit)
                {
                    // The raw enum is kept alongside the label so HitTypeRaw can cast it back.
                    this[keyHitTypeRaw] = hit.HitType;
                    // Annotation and field hits get their own labels; Text, EDocument and any
                    // other type fall through to "ContextHit".
                    switch (hit.HitType)
                    {
                        case Obnevio.RepositoryAccess.HitType.StickyNote:
                            this[keyHitType] = "StickyNoteHit";
                            break;
                        case Obnevio.RepositoryAccess.HitType.Callout:
                            this[keyHitType] = "CalloutHit";
                            break;
                        case Obnevio.RepositoryAccess.HitType.TextBox:
                            this[keyHitType] = "TextboxHit";
                            break;
                        case Obnevio.RepositoryAccess.HitType.Field:
                            this[keyHitType] = "FieldHit";
                            break;
                        default:
                            this[keyHitType] = "ContextHit";
                            break;
                    }
                    this[keyPageNum] = hit.PageNumber;
                    this[keyAnnID] = hit.AnnotationId;
                    this[keyLineText] = hit.Context;


                    this[keyFirstHighlightStart] = hit.Highlight1Offset;
                    this[keyFirstHighlightLength] = hit.Highlight1Length;
                    this[keySecondHighlightStart] = hit.Highlight2Offset;
                    this[keySecondHighlightLength] = hit.Highlight2Length;
                    // PageOffset is kept only here; the outer Row does not copy it.
                    this[keyOffsetOfOutputLineWithinPage] = hit.PageOffset;
                }

                public HitContents()
                {
                }
                /// <summary>
                /// Finds the search string in the name while ignoring case under the current
                /// culture. The end index is inclusive, so "voice" in "Invoice" gives start 2 and
                /// end 6; when the string is absent, the start is -1.
                /// </summary>
                public static HitContents EntryNameHitContents(string name, string searchString)
                {
                    var hitcontents = new HitContents();
                    hitcontents[keyHitType] = "NameHit";
                    var startIndex = name.IndexOf(searchString, StringComparison.CurrentCultureIgnoreCase);
                    hitcontents[keyEntryNameStartIndex] = startIndex;
                    hitcontents[keyEntryNameEndIndex] = startIndex + searchString.Length - 1;
                    return hitcontents;
                }
                /// <summary>
                /// Builds field-hit contents from a field name and a display value; no page,
                /// annotation or highlight data is set.
                /// </summary>
                public static HitContents FieldValueHitContents(string name, string value)
                {
                    var hitcontents = new HitContents();
                    hitcontents[keyHitType] = "FieldHit";
                    hitcontents[keyFieldValue] = value;
                    hitcontents[keyFieldName] = name;
                    return hitcontents;
                }
                public string HitType
                {
                    get
                    {
                        // Falls back to "ContextHit" when the stored value is not a string.
                        return (this[keyHitType] as string) ?? "ContextHit";
                    }
                }

                /// <summary>
                /// Casts the stored value back to the enum; of the constructors shown, only the one
                /// taking a ContextHit stores it.
                /// </summary>
                public Obnevio.RepositoryAccess.HitType HitTypeRaw => (Obnevio.RepositoryAccess.HitType)this[keyHitTypeRaw];
            }
            public HitContents Contents
            {
                get
                {
                    return (this[keyHitContents] as HitContents);
                }
            }
            /// <summary>
            /// The direct casts here unbox the stored int. AnnID and the Is*Hit flags instead use
            /// 'as' and fall back to 0 or false when the stored value is not of that type.
            /// </summary>
            public int PageNumber
            {
                get
                {
                    return (int)this[keyPageNum];
                }
            }
            public string LineText
            {
                get
                {
                    return (this[keyLineText] as string);
                }
            }
            public int FirstHightlightStart
            {
                get
                {
                    return (int)this[keyFirstHighlightStart];
                }
            }
            public int FirstHightlightLength
            {
                get
                {
                    return (int)this[keyFirstHighlightLength];
                }
            }
            public int SecondHightlightStart
            {
                get
                {
                    return (int)this[keySecondHighlightStart];
                }
            }
            public int SecondHightlightLength
            {
                get
                {
                    return (int)this[keySecondHighlightLength];
                }
            }
            public bool IsTextHit
            {
                get
                {
                    var value = this[keyIsTextHit] as bool?;
                    return (value.HasValue && value.Value);
                }
            }
            public bool IsCalloutHit
            {
                get
                {
                    var value = this[keyIsCalloutHit] as bool?;
                    return (value.HasValue && value.Value);
                }
            }
            public bool IsTextBoxHit
            {
                get
                {
                    var value = this[keyIsTextBoxHit] as bool?;
                    return (value.HasValue && value.Value);
                }
            }
            public bool IsStickyNoteHit
            {
                get
                {
                    var value = this[keyIsStickyNoteHit] as bool?;
                    return (value.HasValue && value.Value);
                }
            }
            public bool IsFieldHit
            {
                get
                {
                    var value = this[keyIsFieldHit] as bool?;
                    return (value.HasValue && value.Value);
                }
            }
            public int AnnID
            {
                get
                {
                    var value = this[keyAnnID] as int?;
                    if (!value.HasValue)
                    {
                        return 0;
                    }
                    return value.Value;
                }
            }
            /// <summary>
            /// Serializable class for serializing Context Hits from the ContextHit listing
            /// </summary>
            /// <param name="repoName">Repository name</param>
            /// <param name="i">Index of row</param>
            /// <param name="myListing">HitListings object, whose member fields we need</param>
            public Row(string repoName, int i, WAMContextHitListing myListing)
                : base(repoName, i, myListing)
            {
                // Hit i is taken from the internal listing, so CreateInternalListing must have run
                // before rows are built.
                DocumentInfo document = myListing.m_document;
                ContextHit hit = myListing.m_listing.GetContextHit(i);
                this[keyHitContents] = new HitContents(hit);

                // At most one of these flags is true, matching the hit type; EDocument and other
                // types leave all of them false, and listing rows are never entry-name hits.
                this[keyIsTextHit] = (hit.HitType == HitType.Text);
                this[keyIsCalloutHit] = (hit.HitType == HitType.Callout);
                this[keyIsStickyNoteHit] = (hit.HitType == HitType.StickyNote);
                this[keyIsTextBoxHit] = (hit.HitType == HitType.TextBox);
                this[keyIsFieldHit] = (hit.HitType == HitType.Field);
                this[keyIsEntryNameHit] = (false);

                // These flat values duplicate those in HitContents, so callers can read them
                // through the typed properties without unpacking Contents.
                this[keyPageNum] = hit.PageNumber;
                this[keyAnnID] = hit.AnnotationId;
                this[keyFirstHighlightStart] = hit.Highlight1Offset;
                this[keyFirstHighlightLength] = hit.Highlight1Length;
                this[keySecondHighlightStart] = hit.Highlight2Offset;
                this[keySecondHighlightLength] = hit.Highlight2Length;

                #region extension-check
                string extension = null;
                // A failure reading the extension leaves it null, which sends EDocument hits to
                // the plain context text below.
                try
                {
                    extension = document.Extension;
                }
                catch (Exception)
                {
                }
                #endregion extension-check


                // For electronic document hits with a known extension, the line text is a
                // localized message with the extension inserted in place of the hit context.
                if (hit.HitType == HitType.EDocument && extension != null)
                {
                    var eDocHitCount = hit.EdocHitCount;
                    this[keyLineText] = String.Format(StringTable.GetString("TXT_FILE_EXTENSION"), extension);
                }
                else
                    this[keyLineText] = hit.Context;
            }

            /// <summary>
            /// Empty row for the static factories, which fill only the keys they need.
            /// </summary>
            public Row()
            {
            }

            /// <summary>
            /// Returns null when the entry name does not contain the search string, compared in
            /// lower case. A matching row has only IsEntryNameHit set true and carries the name
            /// indices, with no page, annotation or line text.
            /// </summary>
            public static Row EntryNameHitRow(EntryInfo en, string searchString)
            {
                Row row = null;
                var name = en.Name;
                if (name.ToLower().IndexOf(searchString.ToLower()) != -1)
                {
                    row = new Row();
                    row[keyIsFieldHit] = (false);
                    row[keyIsEntryNameHit] = true;
                    row[keyIsTextHit] = (false);
                    row[keyIsCalloutHit] = (false);
                    row[keyIsStickyNoteHit] = (false);
                    row[keyIsTextBoxHit] = (false);
                    row[keyHitContents] = HitContents.EntryNameHitContents(name, searchString);
                }
                return row;
            }

            /// <summary>
            /// Returns null when the search has no field hits for the entry; otherwise the row
            /// describes only the first field hit.
            /// </summary>
            public static Row FieldValueHitRow(string repoName, int entryId, Search search, string searchString)
            {
                Row row = null;
                // Reads the repository through the current HTTP request's session rather than a
                // passed-in session, so it needs a live request context.
                var webSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                var repo = webSession.ConnectionManager.GetRepositoryByName(repoName);
                var session = repo.Session;
                var listSettings = new SearchListingSettings();
                listSettings.SortColumn = new ColumnSpecifier(SystemColumn.RowNumber);
                using (var listing2 = search.GetResultListing(listSettings))
                {
                    var id = (int)listing2.GetDatum(1, SystemColumn.RowNumber);
                    var templateIds = search.GetAllFieldHits(id);
                }

                var fieldValueHits = search.GetAllFieldHits(entryId);
                using (var contextHits = search.GetContextHitListing(entryId))
                foreach(var context in contextHits)
                {
                    var ctx = context.FieldName;
                }
                if (fieldValueHits != null && fieldValueHits.Count > 0)
                {
                    // The first field hit id is resolved to its template field definition through
                    // the repository's field cache.
                    var hit = repo.FieldCache.RetrieveTemplateField(repo, fieldValueHits[0]);
                    var fieldValue = string.Empty;
                    // For an indexed field, the value shown is every field of the entry's template
                    // joined with ", ", so fields A, B and C give "A, B, C"; otherwise the search
                    // string itself is used.
                    if (hit.IsIndexed)
                    {
                        var indexedFields = Template.GetInfo(Entry.GetEntryInfo(entryId, search.Session).TemplateName, search.Session).Fields;
                        var count = 0;
                        foreach (var fieldHit in indexedFields)
                        {
                            if (count != 0)
                            {
                                fieldValue += $", {fieldHit.ToString()}";
                            }
                            else
                            {
                                fieldValue += $"{fieldHit.ToString()}";
                            }
                            ++count;
                        }
                    }
                    else
                    {
                        fieldValue = searchString;
                    }

                    // Among the flags, only IsFieldHit is set, and the contents pair the resolved
                    // field's name with the value built above.
                    row = new Row();

                    row[keyIsFieldHit] = true;
                    row[keyHitContents] = HitContents.FieldValueHitContents(hit.Name, fieldValue);
                }
                return row;
            }

        }
        #endregion source-code
    }
}
