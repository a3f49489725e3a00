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
    public static partial class Account
    {

    }

    public partial class AccountInfo
    {

    }

    public static partial class AccountNameCache
    {

    }

    public partial class AccountReference
    {

    }

    public partial class Annotation
    {

    }

    public partial class AnnotationReason
    {
        public int Id { get; set; }
        public string Text { get; set; }
    }

    public enum AnnotationType
    {
        Highlight, Redaction, StickyNote, Underline,
    }

    public partial class AssignedTag
    {

    }

    public partial class AttachmentAnnotation
    {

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

    public partial class AuditEvent
    {

    }

    public partial class AuditReason
    {

    }

    public partial class AuditReasonReader
    {

    }

    public static partial class Auditing
    {

    }

    public partial class BadFieldValue
    {

    }

    public partial class BasicFieldDefinition
    {
        public BasicFieldDefinition(FieldInfo fieldInfo) { }
    }

    public partial class BitmapAnnotation
    {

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

    public partial class CheckInOptions
    {
        public static object CheckInProceed { get; set; }
        public static object KeepCheckedOut { get; set; }
        public static object None { get; set; }
    }

    public static partial class ClassificationLevel
    {

    }

    public partial class ClassificationLevelInfo
    {

    }

    public partial class ClassificationLevelInfoReader
    {

    }

    public partial class ColumnSpecifier
    {

    }

    public partial class ContextHit
    {

    }

    public partial class ContextHitListing
    {

    }

    public static partial class DateTimeUtil
    {

    }

    public static partial class Document
    {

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

    public partial class DocumentInfo
    {

    }

    public static partial class DocumentSignature
    {

    }

    public partial class DocumentSignatureInfo
    {

    }

    public partial class DocumentSignatureInfoCollection
    {

    }

    public partial class DocumentVersion
    {

    }

    public static partial class Entry
    {

    }

    public partial class EntryFilterData
    {
        public string EntryFullPath { get; set; }
        public string EntryTemplateName { get; set; }
        public string Extension { get; set; }
        public string Mimetype { get; set; }
        public int PageCount { get; set; }
    }

    public partial class EntryGeography
    {

    }

    public partial class EntryInfo
    {

    }

    public static partial class EntryLink
    {

    }

    public partial class EntryLinkCollection
    {

    }

    public partial class EntryLinkInfo
    {

    }

    public static partial class EntryLinkType
    {

    }

    public partial class EntryLinkTypeInfo
    {

    }

    public partial class EntryListingBaseSettings
    {

    }

    public partial class EntryListingSettings
    {

    }

    public partial class EntryLockListing
    {

    }

    public partial class EntryLockListingRow
    {

    }

    public partial class EntryLockListingSettings
    {

    }

    public enum EntryNameOption
    {
        AllowAutoRenameForMSWord, AutoRename, CreateUniqueName, Default, Documents, EmailMessage, FailIfExists, Folders, Force, None, Picture, Rename,
    }

    public static partial class EntryPath
    {

    }

    public partial class EntryTag
    {

    }

    public partial class EntryTagCollection
    {

    }

    public static partial class Field
    {

    }

    public partial class FieldInfo
    {

    }

    public partial class FieldInfoReader
    {

    }

    public partial class FieldItemList
    {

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

    public enum FieldType
    {
        Blob, Date, DateTime, Datetime, Double, Integer, List, Long, LongInteger, Number, Short, String, Time, TimeOnly,
    }

    public partial class FieldValueCollection
    {

    }

    public static partial class Folder
    {

    }

    public enum FolderConflictStrategy
    {
        CreateNew, Merge,
    }

    public partial class FolderInfo
    {

    }

    public partial class FormLogicRuleInfo
    {

    }

    public enum FormLogicRuleRelationship
    {
        SameLevel,
    }

    public enum FuzzyType
    {
        ByLetterNum, ByPercentage, None, NoneFuzzy, NumberOfLetters, Percentage,
    }

    public partial class GeoPoint
    {

    }

    public interface ISession
    {

    }

    public enum LabelConflictStrategy
    {
        FailOnSessionConflict, KeepNew,
    }

    public partial class LfCertificateStore
    {

    }

    public partial struct LfColor
    {

    }

    public partial class LfCommand
    {

    }

    public partial class LfConnection
    {

    }

    public partial class LfConnectionInfo
    {

    }

    public partial class LfConnectionSerializer
    {

    }

    public partial class LfDataReader
    {
        public long FieldCount { get; set; }
    }

    public enum LfErrorEnum
    {
        ENTRYID_NOT_FOUND, ENTRYNAME_ALREADY_EXISTS, ENTRY_ACCESS_DENIED, FAILED_ADD_DOCUMENT_TO_FLDR, NAME_TOO_LONG, VOLUME_LOCKED,
    }

    public partial class LfX509Certificate
    {

    }

    public partial class LfdsConnectionManager
    {

    }

    public enum ListFilterType
    {
        Both,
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

    public partial class LongOperation
    {

    }

    public partial class LongOperationError
    {
        public string Message { get; set; }
    }

    public static partial class MethodTracer
    {

    }

    public partial class NoConnectionException
    {

    }

    public partial class NoteAnnotation
    {

    }

    public partial class NoteHistoryRecord
    {

    }

    public partial class ObnevioObject
    {

    }

    public partial class ObnevioObjectReader<T>
    {

    }

    public partial class ObnevioReadStream
    {

    }

    public partial class PageInfo
    {

    }

    public enum PagePart
    {
        Image, ImageData, Location, tdThisPart,
    }

    public partial class PageRange
    {

    }

    public enum PageRotation
    {
        tdRotation0,
    }

    public partial class PageSet
    {

    }

    public partial class PageTextWord
    {

    }

    public static partial class PersistentBase
    {

    }

    public partial class PersistentLock
    {

    }

    public partial class PropResponse
    {

    }

    public partial class PropValue
    {
        public string Name { get; set; }
        public string Namespace { get; set; }
        public string Value { get; set; }
    }

    public static partial class RAHelper
    {

    }

    public partial class RankedSearchHit
    {

    }

    public static partial class RecycleBin
    {

    }

    public partial class RecycleBinListing
    {

    }

    public partial class RecycleBinListingRow
    {

    }

    public partial class Repository
    {

    }

    public partial class RepositoryOptions
    {

    }

    public partial class RepositoryRegistration
    {

    }

    public partial class RepositoryRegistrationCollection
    {

    }

    public partial class Search
    {

    }

    public partial class SearchListingSettings
    {

    }

    public partial class SearchResultListing
    {

    }

    public partial class Server
    {

    }

    public partial class ServerCollection
    {

    }

    public partial class Session
    {

    }

    public partial class ShortcutInfo
    {

    }

    public partial class SignatureVerificationOptions
    {

    }

    public partial class SingleEntryListing
    {

    }

    public static partial class Stamp
    {

    }

    public partial class StampAnnotation
    {

    }

    public partial class StampInfo
    {

    }

    public static partial class SystemTokenReplacer
    {

    }

    public static partial class Tag
    {

    }

    public partial class TagEntryAccessRule
    {

    }

    public partial class TagEntrySecurity
    {

    }

    public partial class TagInfo
    {

    }

    public partial class TagInfoReader
    {

    }

    public partial class TagWatermarkCollection
    {

    }

    public static partial class Template
    {

    }

    public partial class TemplateInfo
    {

    }

    [Flags]
    public enum TemplateRights
    {
        None = 0,
        SeeName = 1 << 0,
        SeeTemplateDefinition = 1 << 1,
    }

    public partial class TokenDefinition
    {

    }

    public enum TokenFormat
    {
        EscapedForHtml, Raw,
    }

    public enum TokenSource
    {
        Dynamic,
    }

    public partial class TokenSubstituter
    {

    }

    public static partial class Trustee
    {

    }

    public partial class TrusteeAttributeCollection
    {

    }

    public partial class TrusteeInfo
    {

    }

    public partial class UploadProgressStage
    {
        public static int PreparingDocuments { get; set; }
    }

    public partial class UserArea
    {

    }

    public partial class UserAreaEntryInfo
    {

    }

    public partial class UserAreaEntryListing
    {

    }

    public partial class UserAreaInfo
    {

    }

    public partial class UserAreaInfoReader
    {

    }

    public partial class UserInfo
    {

    }

    public partial class VersionGroup
    {

    }

    public partial class VersionGroupEntry
    {
        public int EntryId { get; set; }
        public string Note { get; set; }
        public int Version { get; set; }
    }

    public partial class VersionHistory
    {

    }

    public static partial class Volume
    {

    }

    public partial class VolumeInfo
    {

    }

    public partial class VolumeInfoReader
    {

    }

    public partial class VolumeSecurity
    {

    }

    [Flags]
    public enum VolumeType
    {
        None = 0,
        Logical = 1 << 0,
    }

    public partial class WatermarkCollection
    {

    }

    public enum WatermarkPosition
    {
        Bottom, BottomLeft, BottomRight, Center, CenterLeft, CenterRight, Top, UpperLeft, UpperRight,
    }

    public partial class WatermarkSpecification
    {

    }

    public enum WkbGeoType
    {
        Point2d, PointM, PointZ, PointZm,
    }

    public partial class WordLocationsWriter
    {

    }

    public partial class WordsReader
    {

    }
}

namespace Obnevio.RepositoryAccess.Audit
{
    public enum AuditEventType
    {
        BriefcaseExport, Controlled_Printing, Delete, DeleteDocumentPages, DeleteEdoc, DeleteEntry, DeletePage, DeleteVersion, ExportDocument, ExportEntry, ExportNonRedactedPDF, FieldChanged, PrintEntry, Printing, SecureShareFile, View,
    }
}

namespace Obnevio.RepositoryAccess.Common
{
    public partial class LfRectangle
    {

    }

    public partial class TimeOfDay
    {

    }
}

namespace Obnevio.RepositoryAccess.Spatial
{
    public static partial class GeoConverter
    {

    }

    public partial class Geometry
    {

    }

    public partial class Point2D
    {

    }
}
