// Stands in for the enumerations of the repository client library (Obnevio.RepositoryAccess):
// entry kinds, listing columns, recycle-bin columns, OCR state and entry access rights.
using System;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Kind of a repository entry. The LF* names are the same kinds under their older names. A document is the
    /// one kind below Folder: the callers take every type at or after Folder (non-negative) as no document.
    /// </summary>
    public enum EntryType
    {
        Folder = 0,
        Document = -1,
        Shortcut = 2,
        RecordSeries = 3,
        LFFolder = Folder,
        LFDocument = Document,
        LFShortcut = Shortcut,
    }

    /// <summary>Columns a listing can hold. Names that differ only in case name the same column (see ListingColumns).</summary>
    public enum SystemColumn
    {
        AccessControl, AnnoSize, ApprovalActionStatus, ApprovedStatus, ApprovedTime, ApproverName, ApproverUserId,
        AutoVersionChildren, CannotDelete, CheckOutUser, CheckedOut, CheckedOutTo, CheckinReason, ClassificationLevel,
        CommaDelimitedTags, CompressedSize, CreatedBy, CreationDate, CreationTime, CreationTimeUtc, Creator, CreatorAlias,
        CreatorID, CreatorName, DateTimeModified, Description, DiskSpaceUsed, DisposalDate, DispositionType, DocumentType,
        DocumentTypeName, EdocCreationDate, EdocLastPage, EffectiveUserRights, ElecDocLastModifiedUtc, ElectronicDocument,
        ElectronicDocumentType, ElectronicSize, EntryFlags, EntryID, EntryId, EntryName, EntryNumber, EntryRecycleStatus,
        EntryTargetID, EntryTargetType, EntryTempLockType, EntryTemplateID, EntryType, Extension, ExtensionHidden,
        ExtensionOfName, FeatureRights, FileSize, FileType, Flags, FullPath, GeneratedName, GeneratedNameId, HasAttachments,
        HasChildFolders, HasEndedWorkflow, HasFrozenAuditing, HasImage, HasSignatures, HasText, HttpLinks, ID, Id, IsClosed,
        IsContainer, IsCurrent, IsCutOff, IsDisposition, IsDocument, IsFolder, IsFrozen, IsIndexed, IsLastDisposal,
        IsLatestVersion, IsLink, IsLocked, IsNotIndexable, IsRecordSeries, IsShortcut, IsVersioned, IsVital, LastModifiedDate,
        LastModifiedTime, LastModifiedTimeUtc, LastModifier, LastModifierAlias, LastModifierName, LinkOption, LinkToId,
        LinkType, Lock, LockOwner, LockTimeUtc, LockedReason, MajorVersion, MimeType, MinorVersion, ModificationTime,
        ModifiedTime, Modifier, ModifierID, ModifierName, Name, NumberOfPages, OcrState, OwnerID, OwnerName, OwnerSid,
        PLockOwner, POSIXGroup, POSIXUser, PageCount, Parent, ParentID, ParentId, ParentType, Path, PermissionsRawValue,
        PickedBy, ProcessId, ProcessStatus, RFIDTagNumber, ReaderCompressed, ReaderCytoid, RealPath, RetentionStatus,
        RetentionTime, RetentionType, RowNumber, ScheduledResult, ScheduledStatus, ScheduledTime, ScheduledVersion,
        SchedulerName, ScreenAnnotationStorage, SearchClause, SerializedName, Shared, ShortcutID, Size, Tags, TargetType,
        Template, TemplateColor, TemplateFieldValues, TemplateID, TemplateId, TemplateName, Templatename,
        TemporaryForWorkflow, Title, TotalDocumentSize, TranscribedAt, TranscribedByName, TranscribedByUserId, TrusteeName,
        Type, UAThumbnailKey, UATileText, UAType, UniqueId, UnrenderedEdocSize, VerificationTime,
        VersionControlCheckoutText, VersionControlEnabled, VersionControlState, VersionControlled, VersionGroup, VersionId,
        VersionNumber, VoiceAnnoSize, VoiceAnnotationStorage, VolumeId, VolumeName, WriterCompressed,
    }

    /// <summary>Columns of a recycle-bin listing.</summary>
    public enum RecycleBinColumn
    {
        Name, Path, DeletedTime, DeletedBy, EntryType, Guid, SID,
    }

    /// <summary>How many pages of a document have been through OCR.</summary>
    public enum OcrState
    {
        None, Some, All,
    }

    /// <summary>Rights a trustee holds on an entry. Names that the callers use for the same right share a bit.</summary>
    [Flags]
    public enum EntryRights : long
    {
        None = 0,
        Browse = 1L << 0,
        Read = 1L << 1,
        ReadAccess = Read,
        RetrieveCopy = Read,
        RetrieveVersion = Read,
        RedactedView = Read,
        BackToBackView = Read,
        SeeAnnotations = 1L << 2,
        SeeThroughRedactions = 1L << 3,
        Create = 1L << 4,
        CreateEntries = Create,
        CreateDocument = 1L << 5,
        CreateDocuments = CreateDocument,
        AddDocument = CreateDocument,
        CreateFolders = 1L << 6,
        CreateSubfolders = CreateFolders,
        CreateShortcut = 1L << 7,
        CreateCopy = 1L << 8,
        Delete = 1L << 9,
        DeleteOrDestroy = Delete,
        Rename = 1L << 10,
        RenameClassify = Rename,
        WriteMetadata = 1L << 11,
        ModifyEntryProperties = WriteMetadata,
        ApplyTemplate = 1L << 12,
        ApplyTemplates = ApplyTemplate,
        EditTemplate = ApplyTemplate,
        WriteContent = 1L << 13,
        ModifyContent = WriteContent,
        Edit = WriteContent,
        EditSearchableDocumentText = WriteContent,
        SetElectronicDocument = WriteContent,
        CreatePages = 1L << 14,
        Append = CreatePages,
        RevisePages = 1L << 15,
        DeletePages = 1L << 16,
        RemovePages = DeletePages,
        Annotate = 1L << 17,
        AnnotatePages = Annotate,
        ModifyAnnotations = 1L << 18,
        EditDocumentAnnotation = ModifyAnnotations,
        ModifyStamps = 1L << 19,
        Redact = 1L << 20,
        SetAccess = 1L << 21,
        ChangeSecurity = SetAccess,
        SetEntryACL = SetAccess,
        WriteAccess = SetAccess,
        ChangeOwner = 1L << 22,
        TakeOwnership = ChangeOwner,
        CheckOutAndIn = 1L << 23,
        Freeze = 1L << 24,
        FreezeDocument = Freeze,
        FreezeEntry = Freeze,
        ManageAuditTrail = 1L << 25,
        ViewAuditTrail = 1L << 26,
        AddEntryAccessAuditReasons = 1L << 27,
        ModifyEntryAuditReasons = AddEntryAccessAuditReasons,
        ManageWorkflow = 1L << 28,
        ExportEventTemplates = 1L << 29,
        SetRetentionDate = 1L << 30,
        SetStorageTimeRetention = SetRetentionDate,
        SelectRenditionsForDeletion = 1L << 31,
        CloseVolume = 1L << 32,
        MapPath = 1L << 33,
        SearchForObnevio = 1L << 34,
        All = (1L << 35) - 1,
    }

    /// <summary>Repository-wide features a user may use.</summary>
    [Flags]
    public enum FeatureRights
    {
        None = 0,
        CreateDocument = 1 << 0, DeleteEntry = 1 << 1, ExecuteProcess = 1 << 2, ExportBriefcases = 1 << 3, ExportDocument = 1 << 4,
        LaunchableImport = 1 << 5, MigrateVersion = 1 << 6, MoveEntry = 1 << 7, PrintDocument = 1 << 8, SearchDatabase = 1 << 9,
        SetDocumentText = 1 << 10, SetVoidMarkedForDeletion = 1 << 11, ValidateSignature = 1 << 12,
        All = (1 << 13) - 1,
    }

    /// <summary>Sort order of a listing; Asc and Desc are the short names.</summary>
    public enum SortDirection
    {
        None = 0, Ascending = 1, Descending = 2, Asc = Ascending, Desc = Descending,
    }

    /// <summary>Repository-wide privileges of a user; an administrator holds All.</summary>
    [Flags]
    public enum Privileges
    {
        None = 0,
        Administrator = 1 << 0, AdvancedConfigurationPrivilege = 1 << 1, DeleteVersionInfo = 1 << 2, EditTagTemplateField = 1 << 3,
        Power = 1 << 4, SecurityAdmin = 1 << 5, TemplateAndFieldDefManagement = 1 << 6, UserGroupManagerPrivilege = 1 << 7,
        ViewRecycleBin = 1 << 8, WebAccess = 1 << 9,
        All = (1 << 10) - 1,
    }

    /// <summary>Kinds of lock on an entry; None when it is not locked.</summary>
    public enum LockType
    {
        None, Read, Shared, Write, Exclusive, Check, COEDIT, Pessimistic, PessimisticOnline, Temporary, PersistentLock,
    }

    /// <summary>How far a fuzzy search may stray from a word: not at all, by a number of letters, or by a percentage of its length.</summary>
    public enum FuzzyType
    {
        None = 0, NoneFuzzy = None,
        NumberOfLetters = 1, ByLetterNum = NumberOfLetters,
        Percentage = 2, ByPercentage = Percentage,
    }

    /// <summary>The rotation of a page image, in degrees.</summary>
    public enum PageRotation
    {
        tdRotation0 = 0, tdRotation90 = 90, tdRotation180 = 180, tdRotation270 = 270,
    }
}
