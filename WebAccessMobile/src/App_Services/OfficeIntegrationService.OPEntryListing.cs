/*
 * Turns repository listings into OPEntryListing objects for the client: the entries of a user
 * area, one entry by id, or the results of a search. Each of the three static factories requests
 * the same fixed set of system columns plus any client column codes found in ColumnCodes. Each
 * then walks the 1-based rows, copying names and template data, joining the parent path with the
 * name, and folding entry type, repository flags, checkout state and versioning into one
 * OPEntryFlags value. Extra client columns come back in Columns in the order they were requested,
 * with OPColumnValue.Default in the slots for codes that cannot be read. CreateUserArea and
 * CreateSearch can return an empty list, while CreateSingle returns a list holding one item.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.ComponentModel;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon.Connection;

namespace Obnevio.WebAccessMobile.App_Services
{
    public partial class OfficeIntegrationService : System.Web.Services.WebService
    {
        public partial class OPEntryListing
        {
            /// <summary>
            /// Starts as the shared NoColumnValue until a factory assigns the per-item array built
            /// from the requested column codes.
            /// </summary>
            private OPColumnValue[] colValues = NoColumnValue;

            /// <summary>
            /// String properties start empty rather than null; the factories overwrite DisplayName,
            /// Template and Extension with whatever GetDatumAsString returns for the row.
            /// </summary>
            private string displayName = string.Empty;
            private string template = string.Empty;
            private string extension = string.Empty;
            private string volumeName = string.Empty;
            private OPEntryFlags flags = OPEntryFlags.None;

            /// <summary>
            /// Defaults to the root separator; every factory replaces it with the parent path
            /// joined to the display name.
            /// </summary>
            private string path = "\\";

            /// <summary>
            /// Repository entryId.
            /// </summary>
            public int Id
            {
                // Filled from the EntryId column in every factory by a direct cast to int, so a
                // non-int datum there throws.
                get { return id; }
                set { id = value; }
            }

            /// <summary>
            /// Full path to this item.
            /// </summary>
            public string Path
            {
                get { return this.path; }
                set { this.path = value; }
            }

            /// <summary>
            /// Entry name.
            /// </summary>
            public string DisplayName
            {
                get { return this.displayName; }
                set { this.displayName = value; }
            }

            /// <summary>
            /// Template name.
            /// </summary>
            public string Template
            {
                get { return this.template; }
                set { this.template = value; }
            }

            /// <summary>
            /// Template Id.
            /// </summary>
            public int TemplateId
            {
                get { return templateId; }
                set { templateId = value; }
            }

            /// <summary>
            /// The icon color in RGB format.
            /// </summary>
            public int TemplateColor
            {
                // Held as a signed int; a uint color from the listing is reinterpreted bit for
                // bit, so colors with the top bit set come out negative.
                get { return templateColor; }
                set { templateColor = value; }
            }

            /// <summary>
            /// File extension.
            /// </summary>
            public string Extension
            {
                get { return this.extension; }
                set { this.extension = value; }
            }

            /// <summary>
            /// The Entry's classification level.
            /// </summary>
            public int ClassificationLevel
            {
                // Left at its default whenever the ClassificationLevel datum is not a boxed int.
                get { return classificationLevel; }
                set { classificationLevel = value; }
            }

            /// <summary>
            /// Current volume name (Not the Id).
            /// </summary>
            public string VolumeName
            {
                // Only CreateSingle assigns this; CreateUserArea and CreateSearch leave it at the
                // empty default.
                get { return this.volumeName; }
                set { this.volumeName = value; }
            }

            /// <summary>
            /// One value per column code the client asked for, in the client's order, so clients
            /// can match by index as well as by Code.
            /// </summary>
            public OPColumnValue[] Columns
            {
                get { return this.colValues; }
                set { this.colValues = value; }
            }

            /// <summary>
            /// A combined bit set built from entry type, repository flags, checkout state and
            /// versioning, replaced once per item after all reads.
            /// </summary>
            public OPEntryFlags Flags
            {
                get { return this.flags; }
                set { this.flags = value; }
            }

            /// <summary>
            /// Lists the entries of the named user area, sorted by name ascending and including
            /// every entry type and shortcuts. Any exception from UserArea.GetInfo yields an empty
            /// list instead of an error; failures after that point are not caught here and reach
            /// the caller.
            /// </summary>
            public static List<OPEntryListing> CreateUserArea(WAMRepository repo, string userAreaName, string[] columns)
            {
                // The session is passed to UserArea.GetInfo; the checkout test inside the row loop
                // reads repo.Session again.
                var session = repo.Session;

                UserAreaInfo userAreaInfo;
                try
                {
                    userAreaInfo = UserArea.GetInfo(userAreaName, session);
                }
                catch
                {
                    // There are no user areas.
                    return new List<OPEntryListing>();                       
                }

                var loadedEntries = new List<OPEntryListing>();                   

                // Fixed columns that the row loop reads for each item; client columns are appended
                // after them.
                var els = new EntryListingSettings();
                els.AddColumn(SystemColumn.EntryId);
                els.AddColumn(SystemColumn.FullPath);
                els.AddColumn(SystemColumn.Name);
                els.AddColumn(SystemColumn.Flags);
                els.AddColumn(SystemColumn.TargetType);
                els.AddColumn(SystemColumn.TemplateId);
                els.AddColumn(SystemColumn.Template);
                els.AddColumn(SystemColumn.TemplateColor);
                els.AddColumn(SystemColumn.ClassificationLevel);
                els.AddColumn(SystemColumn.VolumeName);
                els.AddColumn(SystemColumn.DocumentTypeName);
                els.AddColumn(SystemColumn.IsVersioned);
                els.AddColumn(SystemColumn.CheckedOutTo);

                // Add the columns requested by the client
                //
                foreach (string column in columns)
                {
                    // Unknown codes are not added to the settings; the row loop gives them
                    // OPColumnValue.Default, so the client still gets one slot per requested code.
                    if (ColumnCodes.ContainsKey(column))
                    {
                        els.AddColumn(ColumnCodes[column]);
                    }
                }

                // Sorting by name ascending with every entry type and shortcuts included means
                // shortcuts appear among the rows and get IsShortcut below.
                els.SortColumn = new ColumnSpecifier(SystemColumn.Name);
                els.SortDirection = SortDirection.Ascending;
                els.EntryFilter = EntryTypeFilter.All;
                els.IncludeShortcuts = true;

                // The listing is disposed when this block ends, so every value must be copied into
                // the items inside it.
                using (UserAreaEntryListing entryListing = userAreaInfo.GetEntryListing(els, 300))
                {
                    // Rows are 1-based: a listing with RowCount 3 is read at rows 1, 2 and 3, and
                    // a RowCount of 0 yields an empty list.
                    for (int row = 1; row <= entryListing.RowCount; row++)
                    {
                        OPEntryListing item = new OPEntryListing();

                        item.Id = (int)entryListing.GetDatum(row, SystemColumn.EntryId);
                        String path = entryListing.GetDatumAsString(row, SystemColumn.FullPath);
                        item.DisplayName = entryListing.GetDatumAsString(row, SystemColumn.Name);
                        // The root check avoids a doubled separator: parent \ and name Plan give
                        // \Plan, while parent \Projects and name Plan give \Projects\Plan.
                        item.Path = path == "\\" ? path + item.DisplayName : path + "\\" + item.DisplayName;

                        // subType starts equal to type and changes only for shortcuts, where it
                        // becomes the type of the target.
                        EntryType type = (EntryType)entryListing.GetDatum(row, SystemColumn.ParentType);
                        EntryType subType = type;

                        Entry_Flag flags = (Entry_Flag)entryListing.GetDatum(row, SystemColumn.Flags);

                        OPEntryFlags clientFlags = OPEntryFlags.None;
                        // The two repository flag bits map independently, so an entry can carry
                        // both IsElectDocument and IsRecordFolder.
                        if ((flags & Entry_Flag.ENTRY_FLAG_EDOC) != Entry_Flag.ENTRY_FLAG_NO_FLAGS)
                        {
                            clientFlags |= OPEntryFlags.IsElectDocument;
                        }

                        if ((flags & Entry_Flag.ENTRY_FLAG_RECFOLDER) != Entry_Flag.ENTRY_FLAG_NO_FLAGS)
                        {
                            clientFlags |= OPEntryFlags.IsRecordFolder;
                        }

                        // For a shortcut the kind flags describe its target: a shortcut to a
                        // record series gets IsShortcut, IsFolder and IsRecordSeries together.
                        if (type == EntryType.Shortcut)
                        {
                            clientFlags |= OPEntryFlags.IsShortcut;
                            subType = (EntryType)entryListing.GetDatum(row, SystemColumn.TargetType);

                            if (subType == EntryType.Folder || subType == EntryType.RecordSeries)
                            {
                                clientFlags |= OPEntryFlags.IsFolder;
                            }

                            if (subType == EntryType.RecordSeries)
                            {
                                clientFlags |= OPEntryFlags.IsRecordSeries;
                            }

                            if (subType == EntryType.Document)
                            {
                                clientFlags |= OPEntryFlags.IsDocument;
                            }
                        }
                        else
                        {
                            // A record series also counts as a folder, so it receives both
                            // IsFolder and IsRecordSeries.
                            if (type == EntryType.Folder || type == EntryType.RecordSeries)
                            {
                                clientFlags |= OPEntryFlags.IsFolder;
                            }

                            if (type == EntryType.RecordSeries)
                            {
                                clientFlags |= OPEntryFlags.IsRecordSeries;
                            }

                            if (type == EntryType.Document)
                            {
                                clientFlags |= OPEntryFlags.IsDocument;
                            }
                        }

                        // Any non-empty CheckedOutTo marks the entry checked out; IsCheckedOutByMe
                        // is added only when that value equals the session's UserIdentity.
                        string checkedOutTo = entryListing.GetDatumAsString(row, SystemColumn.CheckedOutTo);
                        if (!string.IsNullOrEmpty(checkedOutTo))
                        {
                            clientFlags |= OPEntryFlags.IsCheckedOut;

                            if (repo.Session.UserIdentity.Equals(checkedOutTo))
                            {
                                clientFlags |= OPEntryFlags.IsCheckedOutByMe;
                            }
                        }

                        object oIsVersioned = entryListing.GetDatum(row, SystemColumn.IsVersioned);
                        // Only a boxed true sets IsVersioned; null, false or a value of another
                        // type leaves it clear.
                        if (oIsVersioned != null && oIsVersioned is bool && (bool)oIsVersioned)
                        {
                            clientFlags |= OPEntryFlags.IsVersioned;
                        }

                        object oClassificationLevelValue = entryListing.GetDatum(row, SystemColumn.ClassificationLevel);
                        if (oClassificationLevelValue != null && oClassificationLevelValue is int)
                        {
                            item.ClassificationLevel = (int) oClassificationLevelValue;
                        }

                        // Extension takes the document type name text, not a value parsed from the
                        // display name.
                        item.Extension = entryListing.GetDatumAsString(row, SystemColumn.DocumentTypeName);
                        item.Template = entryListing.GetDatumAsString(row, SystemColumn.Template);
                        // TemplateId keeps its default when the datum is not a boxed int.
                        if (entryListing.GetDatum(row, SystemColumn.TemplateId) is int templateId)
                        {
                            item.TemplateId = templateId;
                        }
                        // The is var pattern matches every value, null included; the inner type
                        // test is what filters out null and other types.
                        if (entryListing.GetDatum(row, SystemColumn.TemplateColor) is var templateColorValue)
                        {
                            if (templateColorValue is uint || templateColorValue is int)
                            {
                                // unchecked keeps the bits rather than the numeric value: 0xFF8000
                                // stays 16744448, while 0xFF000000 becomes -16777216.
                                item.TemplateColor = templateColorValue is uint ? unchecked((int)(uint)templateColorValue) : (int)templateColorValue;
                            }
                        }

                        // Add the columns requested by the client
                        //
                        OPColumnValue[] colValues = new OPColumnValue[columns.Length];
                        // The array is sized to the request so index i always matches columns[i];
                        // for codes A and Z where only A is in ColumnCodes, the result is A's
                        // value followed by Default.
                        for (int i = 0; i < columns.Length; i++)
                        {
                            string column = columns[i];
                            if (ColumnCodes.ContainsKey(column))
                            {
                                // RawValue keeps the listing's object and StringValue its text
                                // form, so the client can use either; Code echoes the requested
                                // code.
                                colValues[i] = new OPColumnValue()
                                {
                                    Code = column,
                                    RawValue = entryListing.GetDatum(row, ColumnCodes[column]),
                                    StringValue = entryListing.GetDatumAsString(row, ColumnCodes[column])
                                };
                            }
                            else
                            {
                                colValues[i] = OPColumnValue.Default;
                            }
                        }

                        // Columns and Flags are set after every read for the row, so the item is
                        // complete when it is added to the list.
                        item.Columns = colValues;
                        item.Flags = clientFlags;
                        loadedEntries.Add(item);
                    }
                }

                // Items appear in the listing's row order, which follows the name sort set above.
                return loadedEntries;
            }

            /// <summary>
            /// Builds a one-item list for the entry with the given id from a SingleEntryListing.
            /// Unlike the other factories it accepts F_-prefixed codes as dynamic field columns and
            /// fills VolumeName. Nothing here catches errors from opening or reading the listing.
            /// </summary>
            public static List<OPEntryListing> CreateSingle(WAMRepository repo, int entryId, string[] columns)
            {
                var session = repo.Session;

                // Same fixed columns as the other factories, so the per-item mapping below reads
                // the same data.
                EntryListingSettings els = new EntryListingSettings();
                els.AddColumn(SystemColumn.EntryId);
                els.AddColumn(SystemColumn.FullPath);
                els.AddColumn(SystemColumn.Name);
                els.AddColumn(SystemColumn.Flags);
                els.AddColumn(SystemColumn.TargetType);
                els.AddColumn(SystemColumn.TemplateId);
                els.AddColumn(SystemColumn.Template);
                els.AddColumn(SystemColumn.TemplateColor);
                els.AddColumn(SystemColumn.ClassificationLevel);
                els.AddColumn(SystemColumn.VolumeName);
                els.AddColumn(SystemColumn.DocumentTypeName);
                els.AddColumn(SystemColumn.IsVersioned);
                els.AddColumn(SystemColumn.CheckedOutTo);

                // Add the columns requested by the client
                //
                foreach (string column in columns)
                {
                    // ColumnCodes is checked first, so a known code that happens to begin with F_
                    // uses its mapped column instead of a field.
                    if (ColumnCodes.ContainsKey(column))
                    {
                        els.AddColumn(ColumnCodes[column]);
                    }
                    else if (column.StartsWith("F_")) // Creates a dynamic column by adding for the specified field (needed for record folders)
                    {
                        // The prefix is stripped: F_Amount requests the field column Amount.
                        els.AddColumn(column.Substring(2));
                    }
                }

                OPEntryListing item = new OPEntryListing();

                // Every read below uses row 1, and the listing is disposed when this block ends,
                // after all values are copied.
                using (SingleEntryListing entryListing = new SingleEntryListing(entryId, els, session))
                {
                    item.Id = (int)entryListing.GetDatum(1, SystemColumn.EntryId);
                    item.DisplayName = entryListing.GetDatumAsString(1, SystemColumn.Name);
                    String path = entryListing.GetDatumAsString(1, SystemColumn.FullPath);
                    // Same path join as elsewhere: parent \ with name Plan gives \Plan, and parent
                    // \Projects gives \Projects\Plan.
                    item.Path = path == "\\" ? path + item.DisplayName : path + "\\" + item.DisplayName;

                    EntryType type = (EntryType)entryListing.GetDatum(1, SystemColumn.ParentType);
                    EntryType subType = type;

                    Entry_Flag flags = (Entry_Flag)entryListing.GetDatum(1, SystemColumn.Flags);

                    OPEntryFlags clientFlags = OPEntryFlags.None;
                    if ((flags & Entry_Flag.ENTRY_FLAG_EDOC) != Entry_Flag.ENTRY_FLAG_NO_FLAGS)
                    {
                        clientFlags |= OPEntryFlags.IsElectDocument;
                    }

                    if ((flags & Entry_Flag.ENTRY_FLAG_RECFOLDER) != Entry_Flag.ENTRY_FLAG_NO_FLAGS)
                    {
                        clientFlags |= OPEntryFlags.IsRecordFolder;
                    }

                    // Shortcut kind flags describe the target type, read from TargetType, not the
                    // shortcut itself.
                    if (type == EntryType.Shortcut)
                    {
                        clientFlags |= OPEntryFlags.IsShortcut;
                        subType = (EntryType)entryListing.GetDatum(1, SystemColumn.TargetType);

                        if (subType == EntryType.Folder || subType == EntryType.RecordSeries)
                        {
                            clientFlags |= OPEntryFlags.IsFolder;
                        }

                        if (subType == EntryType.RecordSeries)
                        {
                            clientFlags |= OPEntryFlags.IsRecordSeries;
                        }

                        if (subType == EntryType.Document)
                        {
                            clientFlags |= OPEntryFlags.IsDocument;
                        }
                    }
                    else
                    {
                        if (type == EntryType.Folder || type == EntryType.RecordSeries)
                        {
                            clientFlags |= OPEntryFlags.IsFolder;
                        }

                        if (type == EntryType.RecordSeries)
                        {
                            clientFlags |= OPEntryFlags.IsRecordSeries;
                        }

                        if (type == EntryType.Document)
                        {
                            clientFlags |= OPEntryFlags.IsDocument;
                        }
                    }

                    // Checked out by anyone sets IsCheckedOut; a match with the session's
                    // UserIdentity adds IsCheckedOutByMe.
                    string checkedOutTo = entryListing.GetDatumAsString(1, SystemColumn.CheckedOutTo);
                    if (!string.IsNullOrEmpty(checkedOutTo))
                    {
                        clientFlags |= OPEntryFlags.IsCheckedOut;

                        if (repo.Session.UserIdentity.Equals(checkedOutTo))
                        {
                            clientFlags |= OPEntryFlags.IsCheckedOutByMe;
                        }
                    }

                    object oIsVersioned = entryListing.GetDatum(1, SystemColumn.IsVersioned);
                    // Only a boxed true counts as versioned.
                    if (oIsVersioned != null && oIsVersioned is bool && (bool)oIsVersioned)
                    {
                        clientFlags |= OPEntryFlags.IsVersioned;
                    }

                    object oClassificationLevelValue = entryListing.GetDatum(1, SystemColumn.ClassificationLevel);
                    if (oClassificationLevelValue != null && oClassificationLevelValue is int)
                    {
                        item.ClassificationLevel = (int)oClassificationLevelValue;
                    }

                    item.Extension = entryListing.GetDatumAsString(1, SystemColumn.DocumentTypeName);
                    // The only factory that copies the volume name onto the item.
                    item.VolumeName = entryListing.GetDatumAsString(1, SystemColumn.VolumeName);
                    item.Template = entryListing.GetDatumAsString(1, SystemColumn.Template);
                    if (entryListing.GetDatum(1, SystemColumn.TemplateId) is int templateId)
                    {
                        item.TemplateId = templateId;
                    }
                    // Null or a non-numeric color leaves TemplateColor at its default; a uint is
                    // reinterpreted with its bits kept.
                    if (entryListing.GetDatum(1, SystemColumn.TemplateColor) is var templateColorValue)
                    {
                        if (templateColorValue is uint || templateColorValue is int)
                        {
                            item.TemplateColor = templateColorValue is uint ? unchecked((int)(uint)templateColorValue) : (int)templateColorValue;
                        }
                    }

                    // Add the columns requested by the client
                    //
                    OPColumnValue[] colValues = new OPColumnValue[columns.Length];
                    // Slots line up with columns by index, whatever kind of code each one is.
                    for (int i = 0; i < columns.Length; i++)
                    {
                        string column = columns[i];
                        if (ColumnCodes.ContainsKey(column))
                        {
                            colValues[i] = new OPColumnValue()
                            {
                                Code = column,
                                RawValue = entryListing.GetDatum(1, ColumnCodes[column]),
                                StringValue = entryListing.GetDatumAsString(1, ColumnCodes[column])
                            };
                        }
                        else if (column.StartsWith("F_"))
                        {
                            // Reads by the same stripped field name that was added to the
                            // settings, while Code keeps the original F_ code so the client can
                            // match the value to its request.
                            string fieldName = column.Substring(2);
                            colValues[i] = new OPColumnValue()
                            {
                                Code = column,
                                RawValue = entryListing.GetDatum(1, fieldName),
                                StringValue = entryListing.GetDatumAsString(1, fieldName)
                            };
                        }
                        else
                        {
                            // Codes that are neither in ColumnCodes nor F_-prefixed get Default,
                            // keeping the positions aligned.
                            colValues[i] = OPColumnValue.Default;
                        }
                    }

                    item.Columns = colValues;
                    item.Flags = clientFlags;
                }

                // Wrapping the single item in a list gives CreateSingle the same return shape as
                // the listing factories.
                var loadedEntries = new List<OPEntryListing>();
                loadedEntries.Add(item);
                return loadedEntries;
            }

            /// <summary>
            /// Runs a search using term as the command and lists the entries it finds. A null or
            /// empty term returns an empty list without creating a search; other failures are not
            /// caught here.
            /// </summary>
            public static List<OPEntryListing> CreateSearch(WAMRepository repo, string term, string[] columns)
            {
                if (string.IsNullOrEmpty(term))
                {
                    return new List<OPEntryListing>();
                }

                var session = repo.Session;
                // Declared outside both using blocks so the list outlives the disposed search and
                // result listing.
                var loadedEntries = new List<OPEntryListing>();

                // Create a search
                using (var search = new Search(session))
                {
                // The command is set before BeginRun, and the run is started before
                // GetResultListing below reads its results.
                search.Command = term;
                search.BeginRun(true);

                // Search results use SearchListingSettings but request the same fixed columns as
                // the other factories.
                var els = new SearchListingSettings();
                els.AddColumn(SystemColumn.EntryId);
                els.AddColumn(SystemColumn.FullPath);
                els.AddColumn(SystemColumn.Name);
                els.AddColumn(SystemColumn.Flags);
                els.AddColumn(SystemColumn.TargetType);
                els.AddColumn(SystemColumn.TemplateId);
                els.AddColumn(SystemColumn.Template);
                els.AddColumn(SystemColumn.TemplateColor);
                els.AddColumn(SystemColumn.ClassificationLevel);
                els.AddColumn(SystemColumn.VolumeName);
                els.AddColumn(SystemColumn.DocumentTypeName);
                els.AddColumn(SystemColumn.IsVersioned);
                els.AddColumn(SystemColumn.CheckedOutTo);

                // Add the columns requested by the client
                //
                foreach (string column in columns)
                {
                    if (ColumnCodes.ContainsKey(column))
                    {
                        els.AddColumn(ColumnCodes[column]);
                    }
                }

                // This using statement covers the whole for loop that follows, so the result
                // listing is disposed before the search and each row is copied out before then.
                using (SearchResultListing results = search.GetResultListing(els, 200))
                for (int row = 1; row <= results.RowCount; row++)
                {
                    OPEntryListing item = new OPEntryListing();

                    item.Id = (int)results.GetDatum(row, SystemColumn.EntryId);
                    item.DisplayName = results.GetDatumAsString(row, SystemColumn.Name);
                    String path = results.GetDatumAsString(row, SystemColumn.FullPath);
                    // Parent \ gives \Name; any other parent gets a separator before the name.
                    item.Path = path == "\\" ? path + item.DisplayName : path + "\\" + item.DisplayName;

                    EntryType type = (EntryType)results.GetDatum(row, SystemColumn.ParentType);
                    EntryType subType = type;

                    Entry_Flag flags = (Entry_Flag)results.GetDatum(row, SystemColumn.Flags);

                    OPEntryFlags clientFlags = OPEntryFlags.None;
                    if ((flags & Entry_Flag.ENTRY_FLAG_EDOC) != Entry_Flag.ENTRY_FLAG_NO_FLAGS)
                    {
                        clientFlags |= OPEntryFlags.IsElectDocument;
                    }

                    if ((flags & Entry_Flag.ENTRY_FLAG_RECFOLDER) != Entry_Flag.ENTRY_FLAG_NO_FLAGS)
                    {
                        clientFlags |= OPEntryFlags.IsRecordFolder;
                    }

                    // Shortcuts take their kind flags from TargetType; other entries take them
                    // from their own type.
                    if (type == EntryType.Shortcut)
                    {
                        clientFlags |= OPEntryFlags.IsShortcut;
                        subType = (EntryType)results.GetDatum(row, SystemColumn.TargetType);

                        if (subType == EntryType.Folder || subType == EntryType.RecordSeries)
                        {
                            clientFlags |= OPEntryFlags.IsFolder;
                        }

                        if (subType == EntryType.RecordSeries)
                        {
                            clientFlags |= OPEntryFlags.IsRecordSeries;
                        }

                        if (subType == EntryType.Document)
                        {
                            clientFlags |= OPEntryFlags.IsDocument;
                        }
                    }
                    else
                    {
                        if (type == EntryType.Folder || type == EntryType.RecordSeries)
                        {
                            clientFlags |= OPEntryFlags.IsFolder;
                        }

                        if (type == EntryType.RecordSeries)
                        {
                            clientFlags |= OPEntryFlags.IsRecordSeries;
                        }

                        if (type == EntryType.Document)
                        {
                            clientFlags |= OPEntryFlags.IsDocument;
                        }
                    }

                    // A non-empty CheckedOutTo sets IsCheckedOut, and equality with the session's
                    // UserIdentity adds IsCheckedOutByMe.
                    string checkedOutTo = results.GetDatumAsString(row, SystemColumn.CheckedOutTo);
                    if (!string.IsNullOrEmpty(checkedOutTo))
                    {
                        clientFlags |= OPEntryFlags.IsCheckedOut;

                        if (repo.Session.UserIdentity.Equals(checkedOutTo))
                        {
                            clientFlags |= OPEntryFlags.IsCheckedOutByMe;
                        }
                    }

                    object oIsVersioned = results.GetDatum(row, SystemColumn.IsVersioned);
                    if (oIsVersioned != null && oIsVersioned is bool && (bool)oIsVersioned)
                    {
                        clientFlags |= OPEntryFlags.IsVersioned;
                    }

                    object oClassificationLevelValue = results.GetDatum(row, SystemColumn.ClassificationLevel);
                    if (oClassificationLevelValue != null && oClassificationLevelValue is int)
                    {
                        item.ClassificationLevel = (int)oClassificationLevelValue;
                    }

                    item.Extension = results.GetDatumAsString(row, SystemColumn.DocumentTypeName);
                    item.Template = results.GetDatumAsString(row, SystemColumn.Template);
                    // TemplateId is set only from a boxed int.
                    if (results.GetDatum(row, SystemColumn.TemplateId) is int templateId)
                    {
                        item.TemplateId = templateId;
                    }
                    if (results.GetDatum(row, SystemColumn.TemplateColor) is var templateColorValue)
                    {
                        if (templateColorValue is uint || templateColorValue is int)
                        {
                            item.TemplateColor = templateColorValue is uint ? unchecked((int)(uint)templateColorValue) : (int)templateColorValue;
                        }
                    }

                    // Add the columns requested by the client
                    //
                    OPColumnValue[] colValues = new OPColumnValue[columns.Length];
                    // One slot per requested code, in request order, with Default for unknown
                    // codes.
                    for (int i = 0; i < columns.Length; i++)
                    {
                        string column = columns[i];
                        if (ColumnCodes.ContainsKey(column))
                        {
                            colValues[i] = new OPColumnValue()
                            {
                                Code = column,
                                RawValue = results.GetDatum(row, ColumnCodes[column]),
                                StringValue = results.GetDatumAsString(row, ColumnCodes[column])
                            };
                        }
                        else
                        {
                            colValues[i] = OPColumnValue.Default;
                        }
                    }

                    item.Columns = colValues;
                    item.Flags = clientFlags;
                    loadedEntries.Add(item);
                }
                }

                // Returns the items in result row order; an empty list if the search produced no
                // rows.
                return loadedEntries;
            }
        }
    }
}
