using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileImaging;
using Microsoft.Web.Services3;
using Microsoft.Web.Services3.Design;
using Microsoft.Web.Services3.Messaging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.Services;

namespace Obnevio.WebAccessMobile.App_Services {
    /// <summary>
    /// OfficeIntegrationService is a Web Service for external Windows application
    ///  integration.
    /// </summary>
    public partial class OfficeIntegrationService : WebService { 

        #region supplemental data structures

        /// <summary> 
        /// A member of the <see cref="OfficeIntegrationService"/> class representing 
        /// an entry such as a folder or a document. 
        /// </summary>
        public partial class OPEntry {
            #region public properties 
            
            public string Name { get { return name; } set { name = value; } }
            public int Id { get { return id; } set { id = value; } }
            public string Path { get { return path; } set { path = value; } }
            public int ClassificationLevel { get { return classificationLevel; } set { classificationLevel = value; } }
            public bool IsVersioned { get { return isVersioned; } set { isVersioned = value; } }
            public int LinkGroupId { get { return linkGroupId; } set { linkGroupId = value; } }
            public string LinkComment { get { return linkComment; } set { linkComment = value; } }
            public string Comment { get { return comment; } set { comment = value; } }
            public string Extension { get { return extension; } set { extension = value; } }
            public string MimeType { get { return mimeType; } set { mimeType = value; } }
            public OPVolume Volume { get { return volume; } set { volume = value; } }
            /// <summary>
            /// Null by default; the creating overload dereferences it, so callers must set it
            /// first.
            /// </summary>
            public OPEntry Parent { get { return parent; } set { parent = value; } }
            public OPEntryType EntryType { get { return type; } set { type = value; } }
            public string Owner { get { return owner; } set { owner = value; } }
            public int EffectiveRight { get { return effectiveRight; } set { effectiveRight = value; } }

            #endregion

            #region private instance variables
            private string name = string.Empty;
            /// <summary>
            /// Stays -1 unless Create fills it from a repository entry, as for entry types it does
            /// not handle.
            /// </summary>
            private int id = -1;
            private string path = string.Empty;
            private OPEntryType type = OPEntryType.Folder;
            private string comment = string.Empty;
            private string extension = string.Empty;
            private string mimeType = string.Empty;
            /// <summary>
            /// Create links a document only when this is above 0, so the default of -1 means no
            /// version group.
            /// </summary>
            private int linkGroupId = -1;
            private string linkComment = string.Empty;
            private string owner = string.Empty;
            #endregion

            #region static methods
            static private FolderInfo RecursiveCreateFolder(string path, Session session) {
                string createPath = path.TrimEnd('\\');
                if (String.IsNullOrEmpty(createPath)) {
                    return Folder.GetRootFolder(session);
                }

                try {
                    EntryInfo entry = Entry.GetEntryInfo(createPath, session);
                    switch (entry.EntryType) {
                        case Obnevio.RepositoryAccess.EntryType.LFFolder:
                        case Obnevio.RepositoryAccess.EntryType.RecordSeries:
                            return (FolderInfo)entry;
                        case Obnevio.RepositoryAccess.EntryType.LFShortcut:
                            ShortcutInfo shortcut = (ShortcutInfo)entry;
                            if (shortcut.TargetType == Obnevio.RepositoryAccess.EntryType.LFFolder ||
                                shortcut.TargetType == Obnevio.RepositoryAccess.EntryType.RecordSeries) {
                                return Folder.GetFolderInfo(shortcut.TargetId, session);
                            }
                            break;
                    }
                }
                catch (ObnevioRepositoryException ex) {
                    // Only error code 9001 leads to creating the missing folder, and any other
                    // repository error is rethrown unchanged. Each call climbs one level. "A\B\C"
                    // asks for "A\B", then "A", then "\", which trims to empty and yields the
                    // root. The folders are then created top-down as the calls return.
                    if (ex.ErrorCode == 9001) {
                        int lastIndex = createPath.LastIndexOf('\\');
                        if (lastIndex == -1) {
                            string parentPath = "\\";
                            string childName = createPath;
                            FolderInfo parentFolder = RecursiveCreateFolder(parentPath, session);
                            FolderInfo childFolder = new FolderInfo(session);
                            childFolder.Create(parentFolder, childName, EntryNameOption.Default);
                            // Only the parent is released here. The returned child, like any
                            // FolderInfo this method returns, belongs to the caller.
                            parentFolder.Dispose();
                            return childFolder;
                        }
                        else {
                            // For "\A\B" the split gives parent "\A" and child "B". For "\A" it
                            // gives an empty parent, which the next call maps to the root.
                            string parentPath = createPath.Substring(0, lastIndex);
                            string childName = createPath.Substring(lastIndex + 1);
                            FolderInfo parentFolder = RecursiveCreateFolder(parentPath, session);
                            FolderInfo childFolder = new FolderInfo(session);
                            childFolder.Create(parentFolder, childName, EntryNameOption.Default);
                            parentFolder.Dispose();
                            return childFolder;
                        }
                    }
                    else {
                        throw;
                    }
                }
                // Reached when the path exists but is not a folder, a record series or a shortcut
                // to one of them, for example a document or a shortcut to a document.
                throw new ObnevioRepositoryException(9002);
            }

            /// <summary>
            /// Creates the document or folder described by entry under its parent, writes the
            /// resulting path, id, name and rights back into that same entry and returns it.
            /// entry.Parent must be set, and for documents entry.Volume as well. With the Recursive
            /// option missing parent folders are created; otherwise the parent must already exist.
            /// For any other entry type only the parent is resolved.
            /// </summary>
            static public OPEntry Create(OfficeIntegrationDocumentManager documentManager, Session session, 
                                         OPEntry entry, OPCreateEntryOptions options) {
                bool recursive = (options & OPCreateEntryOptions.Recursive) == OPCreateEntryOptions.Recursive;
                EntryInfo parentEntry = null;
                TokenSubstituter substituter = new TokenSubstituter(session);
                substituter.RegisterSystemTokens();
                ITokenSubstitutionContext context = TokenSubstituter.GetDefaultContext(Folder.GetRootFolder(session));
                // The parent path may contain tokens. They are expanded against the root folder in
                // the session's locale before any lookup.
                string parentPath = substituter.SubstituteTokens(entry.Parent.Path, context, session.GetSessionLocale());
                string name = entry.Name;
                // 1. get a folder to insert the document into
                if (recursive) {
                    parentEntry = RecursiveCreateFolder(parentPath, session);
                }
                else {
                    parentEntry = WAMEntryHelper.GetRealEntry(Entry.GetEntryInfo(parentPath, session));
                }
                #region create a document
                // 3. Add to the folder to the supplied entry
                FolderInfo folder = (FolderInfo)parentEntry;
                if (entry.EntryType == OPEntryType.Document) {
                    DocumentInfo doc = new DocumentInfo(session);
                    // create the document
                    doc.Create(folder, name, entry.Volume.Name, EntryNameOption.AllowAutoRenameForMSWord);

                    // set the classification level
                    if (entry.ClassificationLevel >= 0 && entry.ClassificationLevel != doc.ClassificationLevel) {
                        doc.ClassificationLevel = entry.ClassificationLevel;
                    }
                    doc.Save();

                    // Set ElectronicDocumentLocation only when user doesn't explicitly ask not to scan electronic
                    // document in the Obnevio Import Office Entry Dialog.
                    if ((options & OPCreateEntryOptions.NoElecFile) != OPCreateEntryOptions.NoElecFile) {
                        doc.Extension = entry.Extension;
                        doc.MimeType = entry.MimeType;
                        doc.Save();
                    }
                    // link the document 
                    if (entry.LinkGroupId > 0) {
                        VersionGroup existingLinkGroup = new VersionGroup(entry.LinkGroupId, session);
                        int nextRev = existingLinkGroup.MaxVersion;
                        existingLinkGroup.SetDocumentVersion(doc.Id, nextRev + 1, entry.LinkComment);
                        existingLinkGroup.Save();
                    }
                    
                    documentManager.AddDocument(session, doc);
                    
                    // paste the path info
                    entry.Path = doc.Path;
                    entry.Id = doc.Id;
                    entry.Name = doc.Name;
                    entry.Parent.Id = folder.Id;
                    entry.IsVersioned = doc.IsUnderVersionControl;
                    entry.EffectiveRight = OPEntrySecurity.GetEffectiveRights(doc.GetEffectiveRights());
                }
                #endregion
                #region create a folder
                if (entry.EntryType == OPEntryType.Folder) {
                    // Reuses an existing folder of that name. Any exception from this lookup, not
                    // only a missing folder, falls through to creating one.
                    try {
                        FolderInfo fInfo = Folder.GetFolderInfo(folder, name, session);
                        entry.Path = fInfo.Path;
                        entry.Id = fInfo.Id;
                        entry.Name = fInfo.Name;
                        entry.EffectiveRight = OPEntrySecurity.GetEffectiveRights(fInfo.GetEffectiveRights());
                    }
                    catch {
                        using (FolderInfo newFolder = new FolderInfo(session)) { // create
                            newFolder.Create(folder, name, String.Empty, EntryNameOption.AllowAutoRenameForMSWord);
                            // add classification level
                            if (entry.ClassificationLevel != 0) {
                                newFolder.ClassificationLevel = entry.ClassificationLevel;
                                newFolder.Save();
                            }
                            // paste the full path info
                            entry.Path = newFolder.Path;
                            entry.Id = newFolder.Id;
                            entry.Name = newFolder.Name;
                            entry.EffectiveRight = OPEntrySecurity.GetEffectiveRights(newFolder.GetEffectiveRights());
                        }
                    }
                }
                #endregion
                return entry;
            }

            static private void NotifyListingChange(int folderId) {
            }

            static public OPEntry Create(Session session, int entryId) {
                EntryInfo entry = Entry.GetEntryInfo(entryId, session);
                return Create(entry);
            }

            static public OPEntry Create(Session session, string entryPath) {
                EntryInfo entry = Entry.GetEntryInfo(entryPath, session);
                return Create(entry);
            }

            /// <summary>
            /// Builds an OPEntry snapshot from a repository entry. Shortcuts are followed to their
            /// target, repeatedly if the target is itself a shortcut. Entries of any other type
            /// come back with default fields, with only Owner and EffectiveRight filled.
            /// </summary>
            static public OPEntry Create(EntryInfo lfEntry) {
                Session session = lfEntry.Session;
                OPEntry entry = new OPEntry();
                if (lfEntry.EntryType == Obnevio.RepositoryAccess.EntryType.LFDocument) {
                    DocumentInfo docInfo = (DocumentInfo)lfEntry;
                    entry.EntryType = OPEntryType.Document;
                    entry.ClassificationLevel = lfEntry.ClassificationLevel;
                    entry.Comment = lfEntry.Comment;
                    entry.Extension = docInfo.Extension;
                    entry.Id = lfEntry.Id;
                    entry.IsVersioned = docInfo.IsUnderVersionControl;
                    VersionGroup verGroup = docInfo.TryGetVersionGroup();
                    if (verGroup != null) {
                        entry.LinkGroupId = verGroup.Id;
                    }
                    string mimeType = docInfo.MimeType;
                    entry.MimeType = mimeType;
                    entry.Name = lfEntry.Name;
                    entry.Parent = new OPEntry();
                    try {
                        FolderInfo parentInfo = docInfo.GetParentFolder();
                        entry.Parent.Id = parentInfo.Id;
                        entry.Parent.Name = parentInfo.Name;
                    }
                    catch (AccessDeniedException) {
                        entry.parent.id = 0;
                        entry.parent.name = "\\"; // open parent
                    }
                    entry.Path = lfEntry.Path;
                    entry.Volume = OPVolume.CreateVolume(docInfo.VolumeName, session);
                } else if (lfEntry.EntryType == Obnevio.RepositoryAccess.EntryType.LFFolder || lfEntry.EntryType == Obnevio.RepositoryAccess.EntryType.RecordSeries) {
                    FolderInfo folderInfo = (FolderInfo)lfEntry;
                    entry.EntryType = OPEntryType.Folder;
                    entry.ClassificationLevel = lfEntry.ClassificationLevel;
                    entry.Comment = lfEntry.Comment;
                    entry.Id = lfEntry.Id;
                    entry.Name = lfEntry.Name;
                    // Folders get an empty Parent whose Id stays -1.
                    entry.Parent = new OPEntry();
                    entry.Path = lfEntry.Path;
                    entry.Volume = OPVolume.CreateVolume(folderInfo.VolumeName, session);
                }
                else if (lfEntry.EntryType == Obnevio.RepositoryAccess.EntryType.LFShortcut) {
                    ShortcutInfo shortcutEntry = (ShortcutInfo)lfEntry;
                    return Create(Entry.GetEntryInfo(shortcutEntry.TargetId, session));
                }
                // Runs for documents, folders and unhandled types. Shortcuts have already returned
                // with their target's owner and rights.
                entry.Owner = AccountNameCache.Lookup(lfEntry.OwnerSid, session);
                entry.EffectiveRight = OPEntrySecurity.GetEffectiveRights(lfEntry.GetEffectiveRights());
                return entry;
            }

            /// <summary> Moves an entry </summary>
            static public OPEntry MoveEntryTo(Session session, string origPath, string destPath, string newName, EntryNameOption options) {
                EntryInfo origEntry = Entry.GetEntryInfo(origPath, session);
                FolderInfo destFolder = Folder.GetFolderInfo(destPath, session);

                origEntry.MoveTo(destFolder, newName, options);

                // The result is built from the same EntryInfo object that MoveTo was called on.
                return OPEntry.Create(origEntry);
            }

            /// <summary> Copies an entry </summary>
            static public OPEntry CopyEntry(Session session, string origPath, string destPath, string newName, EntryNameOption options) {
                EntryInfo origEntry = Entry.GetEntryInfo(origPath, session);
                // Record series are refused before any copy is attempted.
                if (origEntry.EntryType == Obnevio.RepositoryAccess.EntryType.RecordSeries) {
                    throw new System.Exception("Could not copy or move a record series.");
                }
                int copyId = origEntry.CopyTo(EntryPath.Make(destPath, newName), options);
                // The copy is read back by the id CopyTo returns, so the result describes the new
                // entry and not the original.
                EntryInfo copyEntry = Entry.GetEntryInfo(copyId, session);
                return OPEntry.Create(copyEntry);
            }
            #endregion
        } // End OPEntry
        /// <summary>
        /// A member of the <see cref="OfficeIntegrationService"/> class representing the value
        /// of a metadata column associated with a <see cref="OPEntry"/>
        /// </summary>
        public class OPColumnValue {
            /// <summary>
            /// Shared by reference wherever a column code is unknown, so it must be treated as
            /// read-only.
            /// </summary>
            public static OPColumnValue Default = new OPColumnValue {
                Code = "",
                StringValue = "",
                rawValue = null
            };
            private object rawValue;
            private string strValue;
            private string code;
            #region public properties
            public object RawValue {
                get { return rawValue; }
                set {
                    // Only these types are kept. Any other value, such as a uint or a Guid, is
                    // stored as null while StringValue may still carry its text.
                    if (value is int || value is long || value is bool ||
                        value is string || value is DateTime ||
                        value is short || value is byte || value is double ||
                        value is decimal) {
                        rawValue = value;
                    }
                    else {
                        rawValue = null;
                    }
                }
            }
            public string StringValue { get { return strValue; } set { strValue = value; } }
            public string Code { get { return code; } set { code = value; } }
            #endregion
        } // end OPColumnValue

        /// <summary>
        /// A member of the <see cref="OfficeIntegrationService"/> class representing options that
        /// can be specified when a new version of a document is created.
        /// </summary>
        public class OPNewVersionOptions {
            private string label;
            private string comment;
            #region public properties
            public string Label { get { return label; } set { label = value; } }
            public string Comment { get { return comment; } set { comment = value; } }
            #endregion
        } // end OPNewVersionOptions





        /// <summary>
        /// A member of the <see cref="OfficeIntegrationService"/> class representing a listing entry for a folder
        /// </summary>
        public partial class OPEntryListing {
            private int id;
            private int templateId;
            private int templateColor;
            private int classificationLevel;

            #region static methods
            public static List<OPEntryListing> Create(WAMRepository repo, int entryId, string[] columns) {
                FolderInfo folder = null;
                Session session = repo.Session;
                EntryInfo entry = WAMEntryHelper.GetRealEntry(Entry.GetEntryInfo(entryId, session));
                // The cast throws InvalidCastException when the resolved entry is not a
                // FolderInfo.
                folder = (FolderInfo)entry;
                List<OPEntryListing> entries = new List<OPEntryListing>();
                EntryListingSettings startListingSettings = new EntryListingSettings();
                startListingSettings.AddColumn(SystemColumn.Id);
                startListingSettings.AddColumn(SystemColumn.Parent);
                startListingSettings.AddColumn(SystemColumn.Name);
                startListingSettings.AddColumn(SystemColumn.Flags);
                startListingSettings.AddColumn(SystemColumn.Type);
                startListingSettings.AddColumn(SystemColumn.TargetType);
                startListingSettings.AddColumn(SystemColumn.Template);
                startListingSettings.AddColumn(SystemColumn.TemplateId);
                startListingSettings.AddColumn(SystemColumn.Extension);
                startListingSettings.AddColumn(SystemColumn.TemplateColor);
                startListingSettings.AddColumn(SystemColumn.ClassificationLevel);
                startListingSettings.AddColumn(SystemColumn.LockOwner);
                startListingSettings.AddColumn(SystemColumn.VersionControlEnabled);
                startListingSettings.AddColumn(SystemColumn.VersionGroup);

                // Codes not found in ColumnCodes add no listing column; they are answered with
                // OPColumnValue.Default below.
                foreach (var colCode in columns) {
                    if (ColumnCodes.ContainsKey(colCode)) {
                        startListingSettings.AddColumn(ColumnCodes[colCode]);
                    }
                }

                startListingSettings.SortColumn = new ColumnSpecifier(SystemColumn.Name);
                startListingSettings.SortDirection = SortDirection.Ascending;
                startListingSettings.EntryFilter = EntryTypeFilter.LFAllEntryTypes;
                startListingSettings.IncludeShortcuts = true;

                using (FolderListing listing = folder.OpenFolderListing(startListingSettings, 300)) {
                    // Listing rows are numbered from 1, so the loop runs up to RowCount inclusive.
                    for (int row = 1; row <= listing.RowCount; row++) {
                        OPEntryListing entryListing = new OPEntryListing();
                        entryListing.Id = (int)listing.GetDatum(row, SystemColumn.Id);
                        string parentPath = listing.GetDatumAsString(row, SystemColumn.Parent);
                        entryListing.DisplayName = listing.GetDatumAsString(row, SystemColumn.Name);
                        // The root parent is already "\", so it gets no extra separator. Parent
                        // "\" and name "A" give "\A", while parent "\X" gives "\X\A".
                        entryListing.Path = (parentPath == "\\") ? parentPath + entryListing.DisplayName : parentPath + "\\" + entryListing.DisplayName;
                        EntryType entryType = (EntryType)listing.GetDatum(row, SystemColumn.Type);
                        EntryType realEntryType = entryType;
                        Entry_Flag flags = (Entry_Flag)listing.GetDatum(row, SystemColumn.Flags);
                        OPEntryFlags entryFlags = OPEntryFlags.None;
                        #region set flags

                        if ((flags & Entry_Flag.ENTRY_FLAG_EDOC) != 0) {
                            entryFlags |= OPEntryFlags.IsElectDocument;
                        }
                        if ((flags & Entry_Flag.ENTRY_FLAG_RECFOLDER) != 0) {
                            entryFlags |= OPEntryFlags.IsRecordFolder;
                        }
                        // For a shortcut the folder, record series and document flags describe its
                        // target, so a shortcut to a folder carries both IsShortcut and IsFolder.
                        if (entryType == EntryType.LFShortcut) {
                            entryFlags |= OPEntryFlags.IsShortcut;
                            realEntryType = (EntryType)listing.GetDatum(row, SystemColumn.TargetType);
                            if (realEntryType == EntryType.LFFolder || realEntryType == EntryType.RecordSeries) {
                                entryFlags |= OPEntryFlags.IsFolder;
                            }
                            if (realEntryType == EntryType.RecordSeries) {
                                entryFlags |= OPEntryFlags.IsRecordSeries;
                            }
                            if (realEntryType == EntryType.LFDocument) {
                                entryFlags |= OPEntryFlags.IsDocument;
                            }
                        }
                        else {
                            if (entryType == EntryType.LFFolder || entryType == EntryType.RecordSeries) {
                                entryFlags |= OPEntryFlags.IsFolder;
                            }
                            if (entryType == EntryType.RecordSeries) {
                                entryFlags |= OPEntryFlags.IsRecordSeries;
                            }
                            if (entryType == EntryType.LFDocument) {
                                entryFlags |= OPEntryFlags.IsDocument;
                            }
                        }
                        string lockOwner = listing.GetDatumAsString(row, SystemColumn.LockOwner);
                        if (!String.IsNullOrEmpty(lockOwner)) {
                            entryFlags |= OPEntryFlags.IsCheckedOut;
                            if (repo.Session.UserIdentity.Equals(lockOwner))
                            {
                                entryFlags |= OPEntryFlags.IsCheckedOutByMe;
                            }
                        }
                        object verControl = listing.GetDatum(row, SystemColumn.VersionControlEnabled);
                        if (verControl != null && verControl is bool && (bool)verControl) {
                            entryFlags |= OPEntryFlags.IsVersioned;
                        }
                        object classificationLevel = listing.GetDatum(row, SystemColumn.ClassificationLevel);
                        if (classificationLevel != null && classificationLevel is int) {
                            entryListing.ClassificationLevel = (int)classificationLevel;
                        }

                        #endregion

                        entryListing.Extension = listing.GetDatumAsString(row, SystemColumn.Extension);
                        entryListing.Template = listing.GetDatumAsString(row, SystemColumn.Template);
                        object templateId = listing.GetDatum(row, SystemColumn.TemplateId);
                        if (templateId != null && templateId is int) {
                            entryListing.TemplateId = (int)templateId;
                        }
                        object templateColor = listing.GetDatum(row, SystemColumn.TemplateColor);
                        if (templateColor != null) {
                            if (templateColor is uint || templateColor is int) {
                                // A uint color is reinterpreted bit for bit rather than
                                // range-checked, so 0xFF000000 (4278190080) becomes -16777216
                                // instead of overflowing.
                                entryListing.TemplateColor = templateColor is uint ? unchecked((int)(uint)templateColor) : (int)templateColor;
                            }                            
                        }

                        #region add columns
                        
                        OPColumnValue[] columnValues = new OPColumnValue[columns.Length];
                        for (int colIdx = 0; colIdx < columns.Length; colIdx++) {
                            string colCode = columns[colIdx];
                            if (ColumnCodes.ContainsKey(colCode)) {
                                columnValues[colIdx] = new OPColumnValue() {
                                    Code = colCode,
                                    RawValue = listing.GetDatum(row, ColumnCodes[colCode]),
                                    StringValue = listing.GetDatumAsString(row, ColumnCodes[colCode])
                                };
                            }
                            else {
                                // Unknown codes still get a slot, so columnValues[i] always
                                // answers columns[i]. That slot holds the single shared Default
                                // instance, so changing it would change every such slot in every
                                // listing.
                                columnValues[colIdx] = OPColumnValue.Default;
                            }
                        }
                        entryListing.Columns = columnValues;

                        #endregion

                        entryListing.Flags = entryFlags;
                        entries.Add(entryListing);
                    }
                }
                // entry and folder are the same object, so this releases the folder once the
                // listing is closed.
                entry.Dispose();            

                return entries;
            }
            #endregion
        } // end OPEntryListing




        #endregion supplemental data structures        
    }
}
