// Stands in for the plain types of the repository client library (Obnevio.RepositoryAccess and its
// .Audit, .Common, .Spatial and .Data namespaces) that the parts call: info classes, option classes and
// enumerations, written from the members the callers use. (Generated from the gap inventory; the types
// that do work against the in-process repository are in the other files of this folder.)
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Audit;
using Obnevio.RepositoryAccess.Common;
using Obnevio.RepositoryAccess.Spatial;
using Obnevio.RepositoryAccess.Data;

namespace Obnevio.RepositoryAccess
{
    public partial class AnnotationReason
    {
        public int Id { get; set; }
        public string Text { get; set; }
    }

    public enum AnnotationType
    {
        Highlight, Redaction, StickyNote, Underline, Stamp, Bitmap, Attachment,
    }

    [Flags]
    public enum AuditClasses
    {
        None = 0,
        AE_DELETEENTRY = 1 << 0,
        AE_DELETEPAGES = 1 << 1,
        Export = 1 << 2,
        ExportDocument = 1 << 3,
        ExportOrPrintEvent = 1 << 4,
        View = 1 << 5,
        ViewAuditReason = 1 << 6,
    }

    public partial class CertificateInfo
    {
        public DateTime Expiry { get; set; }
        public string Issuer { get; set; }
        public int KeySize { get; set; }
        public string ProtocolName { get; set; }
        public string Subject { get; set; }
        public string Thumbprint { get; set; }
    }

    public partial class DocumentDifferenceReport
    {
        public bool AlternateEdocsChanged { get; set; }
        public int AnnotationAddedCount { get; set; }
        public int AnnotationChangedCount { get; set; }
        public int AnnotationDeletedCount { get; set; }
        public bool EdocChanged { get; set; }
        public int FieldAddedCount { get; set; }
        public int FieldChangedCount { get; set; }
        public int FieldDeletedCount { get; set; }
        public int ImagePageChangedCount { get; set; }
        public int PagesAdded { get; set; }
        public int PagesDeleted { get; set; }
        public bool TemplateChanged { get; set; }
        public int TextPageChangedCount { get; set; }
    }

    public partial class EntryFilterData
    {
        public string EntryFullPath { get; set; }
        public string EntryTemplateName { get; set; }
        public string Extension { get; set; }
        public string Mimetype { get; set; }
        public int PageCount { get; set; }
    }

    public enum EntryNameOption
    {
        AllowAutoRenameForMSWord, AutoRename, CreateUniqueName, Default, Documents, EmailMessage, FailIfExists, Folders, Force, None, Picture, Rename,
    }

    [Flags]
    public enum FieldRights
    {
        None = 0,
        EditInEntry = 1 << 0,
        FillIn = 1 << 1,
        InsertInEntry = 1 << 2,
        Modify = 1 << 3,
        ModifyValue = 1 << 4,
        Read = 1 << 5,
        ReadReal = 1 << 6,
        SeeName = 1 << 7,
        SeeValue = 1 << 8,
        SetNewValueOnly = 1 << 9,
        UseInSearches = 1 << 10,
        ViewFormula = 1 << 11,
    }

    /// <summary>Field types, numbered by the letters that name them to the client (MetadataHandler.Field_Type, WAMFieldDefinition); the other names apart,
    /// but Double, the Office code's name of the number type: one type under two names.</summary>
    public enum FieldType
    {
        Blob = 'B', Date = 'D', DateTime = 'A', Integer = 'H', List = 'L', LongInteger = 'I', Number = 'N', String = 'S', Time = 'T',
        Datetime = 1, Long, Short, TimeOnly, Double = Number,
    }

    public enum FolderConflictStrategy
    {
        CreateNew, Merge,
    }

    public enum FormLogicRuleRelationship
    {
        SameLevel,
    }

    public interface ISession
    {

    }

    public enum LabelConflictStrategy
    {
        FailOnSessionConflict, KeepNew,
    }

    // The library listing's filters are 1 (documents) and 2 (folders), 0 is no filter; Both (the
    // two together) keeps the filter the listing has.
    public enum ListFilterType
    {
        Both = 3,
    }

    public enum LocationDataFormat
    {
        Obnevio, tdLongs,
    }

    [Flags]
    public enum LockExtent
    {
        None = 0,
        All = 1 << 0,
        Annotation = 1 << 1,
        CheckOut = 1 << 2,
        Document = 1 << 3,
        ENTIRE = 1 << 4,
        ElectronicFile = 1 << 5,
        ExcludeSelf = 1 << 6,
        FOLDER = 1 << 7,
        IncludeLink = 1 << 8,
        MetaData = 1 << 9,
        Refresh = 1 << 10,
        Text = 1 << 11,
        UploadEntry = 1 << 12,
    }

    public enum LogOptions
    {
        DEFAULT_LEVEL,
    }

    public partial class LongOperationError
    {
        public string Message { get; set; }
    }

    public enum PagePart
    {
        Image, ImageData, Location, tdThisPart,
    }

    public partial class PropValue
    {
        public string Name { get; set; }
        public string Namespace { get; set; }
        public string Value { get; set; }
    }

    [Flags]
    public enum TemplateRights
    {
        None = 0,
        SeeName = 1 << 0,
        SeeTemplateDefinition = 1 << 1,
    }

    public enum TokenFormat
    {
        EscapedForHtml, Raw,
    }

    public enum TokenSource
    {
        Dynamic,
    }

    public partial class UploadProgressStage
    {
        public static int PreparingDocuments { get; set; }
    }

    public partial class VersionGroupEntry
    {
        public int EntryId { get; set; }
        public string Note { get; set; }
        public int Version { get; set; }
    }

    [Flags]
    public enum VolumeType
    {
        None = 0,
        Logical = 1 << 0,
    }

    public enum WatermarkPosition
    {
        Bottom, BottomLeft, BottomRight, Center, CenterLeft, CenterRight, Top, UpperLeft, UpperRight,
    }

    public enum WkbGeoType
    {
        Point2d, PointM, PointZ, PointZm,
    }
}

namespace Obnevio.RepositoryAccess.Audit
{
    public enum AuditEventType
    {
        BriefcaseExport, Controlled_Printing, Delete, DeleteDocumentPages, DeleteEdoc, DeleteEntry, DeletePage, DeleteVersion, ExportDocument, ExportEntry, ExportNonRedactedPDF, FieldChanged, PrintEntry, Printing, SecureShareFile, View,
    }
}
