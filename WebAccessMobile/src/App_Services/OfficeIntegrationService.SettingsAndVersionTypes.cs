/*
 * Defines the serializable result and option types that the OfficeIntegrationService web service
 * exchanges with clients, plus static helpers for signatures, certificates, signing images and
 * document lookup. Factory methods such as AuthenticationResult.Create, OPEntryLink.GetEntryLinks,
 * OPVersionGroup.GetVersionList and OPDocumentVersionDifferences.Create read live objects from a
 * Session, repository or difference report. They copy the values into flat objects that hold plain
 * strings, numbers, flags and arrays. GetResizedSigningImage delegates its size arithmetic to
 * GetResizedWidthHeight, and both depend on the class's MAX_WIDTH and MAX_HEIGHT limits.
 * VerifySignature maps the library's verification status onto OPVerificationStatus.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Services;
using System.Drawing.Imaging;
using Obnevio.DocumentServices;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileCommonConfig.Connection;
using Microsoft.Web.Services3;
using System.Reflection;
using System.Configuration;
using Obnevio.WebAccessMobileResources;
using Obnevio.PdfServices;
using Obnevio.WebAccessMobileImaging;
using System.Web;
using System.Security.Cryptography.X509Certificates;

using OfficeIntegrationService = Obnevio.WebAccessMobile.App_Services.OfficeIntegrationService;

namespace Obnevio.WebAccessMobile.App_Services
{
    public partial class OfficeIntegrationService : WebService
    {
        #region Nested classes and other stuff

        /// <summary>
        /// Holds only data sent in by a client; there is no logic here, so the meaning of each
        /// property comes from the code that reads it.
        /// </summary>
        [Serializable]
        public class AuthenticationOptions
        {
            public string SharingKey { get; set; }
            public string LastUser { get; set; }
            public bool Reconnect { get; set; }
        }
        /// <summary>
        /// Snapshot of the login state returned to a client. Create fills it from a connected
        /// repository, and the exception constructor produces the failure form.
        /// </summary>
        [Serializable]
        public class AuthenticationResult : OPResult
        {
            public int Port { get; set; }
            public string UserName { get; set; }
            public string ServerName { get; set; }
            public bool Shared { get; set; }
            /// <summary>
            /// FeatureRight and Privileges are enum flags cast to int in Create, so they cross the
            /// service boundary as plain numbers that the client must decode bitwise.
            /// </summary>
            public int FeatureRight { get; set; }
            /// <summary>
            /// Packs two audit masks into one int; GetAuditMask shows the bit layout.
            /// </summary>
            public int AuditClasses { get; set; }

            /// <summary>
            /// Filled with a copy of server.Features taken through ToArray, so later changes to the
            /// server's collection do not show up here.
            /// </summary>
            public string[] ServerFeatures { get; set; }
            public bool ReadOnly { get; set; }
            /// <summary>
            /// The privileges of the current server login. This is an or'ed value of [Obnevio.RepositoryAccess.Privileges]
            /// </summary>
            public int Privileges { get; set; }

            public string UserSid { get; set; }

            /// <summary>
            /// Set to the file version of the executing assembly, which describes this web
            /// application and not the repository server.
            /// </summary>
            public string WAVersion { get; set; }
            /// <summary>
            /// Create never sets this, so it stays false unless a caller assigns it afterwards.
            /// </summary>
            public bool CreateNewSession { get; set; }
            public string LocaleName { get; set; }
            public string TimeZoneId { get; set; }
            public string CalendarType { get; set; }
            public bool CloudMode { get; set; }
            /// <summary>
            /// Raw value of the HiddenFeatures app setting, passed through unparsed; it is null
            /// when the key is absent from configuration.
            /// </summary>
            public string HiddenFeatures { get; set; }
            public string RepositoryDisplayName { get; set; }

            /// <summary>
            /// The public parameterless constructor lets serializers build instances, and Create
            /// uses it with an object initializer.
            /// </summary>
            public AuthenticationResult()
            { }

            /// <summary>
            /// Failure path: the exception goes to the OPResult base constructor and every property
            /// keeps its default.
            /// </summary>
            public AuthenticationResult(Exception e)
                : base(e)
            { }

            /// <summary>
            /// Reads the server, the session and the session locale of an already-connected
            /// repository and copies each value once, so the result does not follow later session
            /// changes.
            /// </summary>
            public static AuthenticationResult Create(WAMRepository repository)
            {
                var labels = new List<string>();

                var server = repository.Server;
                var assembly = Assembly.GetExecutingAssembly();
                // FileVersionInfo reads the version resource of the file at assembly.Location on
                // every call.
                var v = FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;

                var session = repository.Session;
                // The locale object supplies LocaleName, TimeZoneId and CalendarType below.
                var locale = session.GetSessionLocale();

                return new AuthenticationResult()
                {
                    AuditClasses = GetAuditMask(session),
                    FeatureRight = (int)GetFeatureRight(session),
                    Port = server.Port,
                    Privileges = (int)GetPrivilege(session),
                    ReadOnly = session.IsReadOnly,
                    ServerFeatures = server.Features.ToArray(),
                    ServerName = repository.Server.Name,
                    UserName = session.UserName,
                    UserSid = session.UserIdentity.ToString(),
                    WAVersion = v,
                    LocaleName = locale.LocaleName,
                    TimeZoneId = locale.TimeZoneId,
                    CalendarType = locale.CalendarType,
                    RepositoryDisplayName = repository.DisplayName,
                    CloudMode = OperationMode.Mode == Mode.Cloud,
                    HiddenFeatures = ConfigurationManager.AppSettings["HiddenFeatures"]
                };
            }

            /// <summary>
            /// Thin wrapper that returns the session's FeatureRights enum unchanged; Create does
            /// the int cast.
            /// </summary>
            private static FeatureRights GetFeatureRight(Session session)
            {
                return session.FeatureRights;
            }

            /// <summary>
            /// Thin wrapper that returns the session's Privileges enum unchanged; Create does the
            /// int cast.
            /// </summary>
            private static Privileges GetPrivilege(Session session)
            {
                return session.Privileges;
            }

            /// <summary>
            /// Puts the failure mask one bit to the left of the success mask and ORs the two.
            /// Example: failure 1 and success 1 give (1&lt;&lt;1)|1 = 3, while failure 1 and
            /// success 0 give 2.
            /// </summary>
            private static int GetAuditMask(Session session)
            {
                return ((int)(session.FailureAuditMask) << 1) | ((int)session.SuccessAuditMask);
            }
        }

        /// <summary>
        /// Bag of client connection and import settings. The field initializers below are the
        /// values a freshly constructed instance reports until a setter overwrites them, and most
        /// properties pass straight through to their field.
        /// </summary>
        [Serializable]
        public class ConnectionSettingsResult : OPResult
        {
            /// <summary>
            /// Fields with no initializer start at false, 0 or null. Those set explicitly carry
            /// non-trivial defaults, such as the true OCR and PDF flags, 300 for resolution and 1
            /// for the conflict dialogs.
            /// </summary>
            private bool cacheFieldValues;
            private int maxDropDownLength;
            private bool keepExtension;
            private string checkoutPath;
            private int defaultVolume;
            private string defaultTemplate;
            private string defaultDocName;
            private bool copyACL;
            private string deleteOnCheckin = String.Empty;
            private string deleteOnUndoCheckout = String.Empty;
            private bool useElectronicIcon;
            private bool autonameImportFiles;
            private bool showMetadata;
            private bool columnGroupedByFoldersAndDocuments;
            private bool signExistingSignature;
            private bool removeExistingSignature;
            private bool useDefaultImportSignature;
            private bool trackingVersion;
            private string importCertificateThumbprint = String.Empty;
            private string lastCertifcateThumbprint = String.Empty;
            private string importSignComment = String.Empty;
            private string lastSignComment = String.Empty;
            /// <summary>
            /// Byte arrays start empty rather than null. The setters do no null check, so a caller
            /// can still assign null.
            /// </summary>
            private byte[] importSigningImage = new byte[0];
            private byte[] lastImage = new byte[0];
            private string signingImageDirectory = String.Empty;
            /// <summary>
            /// -1 is the start-tab default here, unlike the other tab and option ints, which start
            /// at 0 or 1.
            /// </summary>
            private int metadataDialogStartTab = -1;
            private int importSelectedTab;
            private int importNameConflictOption;
            private int importNameConflictVersionControlOption;
            private int importConflictDialog_NonVersioned1 = 1;
            private int importConflictDialog_NonVersioned2 = 1;
            private int importConflictDialog_Versioned = 1;
            private bool ocrDecolumnize;
            private string ocrEngineProgId = String.Empty;
            private string ocrLanguage = String.Empty;
            private int ocrOptimization = 1;
            private bool ocrAutoRotate = true;
            private bool signOnImport;
            private string importConversionList = String.Empty;
            private bool extractOnImport = true;
            private bool textExtractOnImport;
            private bool generateSearchableText;
            private bool enableIndex = true;
            private bool indexPages = true;
            private bool importPDFPages;
            private bool keepPDFFile = true;
            private bool importPreservePdfAnnotations;
            private bool useAlternatePdfTextMethod;
            private int alternatePdfTextMethod = 1;
            private int pdfImportResolution = 300;
            private bool pdfImportMonochrome;
            private bool autonameEmails;
            /// <summary>
            /// The recent import folder starts as a single backslash, while the default import
            /// folder starts empty.
            /// </summary>
            private string recentImportFolder = "\\";
            private string defaultImportFolder = "";
            private bool attLeaveInMessage = true;
            private bool attSeparated;
            private bool autoApplyEmailFields;
            private bool fileDistribute;
            private int msgImpOptionFlags;
            private string emailDefaultTemplate = String.Empty;
            private OPLinkType emailLinkType;
            private OPOutlookFieldMap[] emailFieldMap = new OPOutlookFieldMap[0];
            private OPLinkType[] emailLinkTypes = new OPLinkType[0];
            private bool mailItemLinkToMessage;

            /// <summary>
            /// Needed by serializers; produces an instance with every field default listed above.
            /// </summary>
            public ConnectionSettingsResult()
            { }

            /// <summary>
            /// Failure form; the field initializers still run, so the defaults remain alongside the
            /// exception state.
            /// </summary>
            public ConnectionSettingsResult(Exception e)
                : base(e)
            { }

            /// <summary>
            /// These three are auto-properties with no initializer, so a new instance returns null
            /// for them. Properties backed by String.Empty fields return an empty string instead.
            /// </summary>
            public string DeleteOnCheckin { get; set; }

            public string PromptReadonlyWarning { get; set; }

            public string DeleteOnUndoCheckout { get; set; }

            public string DefaultDocName
            {
                get { return this.defaultDocName; }
                set { this.defaultDocName = value; }
            }

            public bool AutonameImportFiles
            {
                get { return this.autonameImportFiles; }
                set { this.autonameImportFiles = value; }
            }


            public bool AutonameEmails
            {
                get { return this.autonameEmails; }
                set { this.autonameEmails = value; }
            }


            public bool CopyAcl
            {
                get { return this.copyACL; }
                set { this.copyACL = value; }
            }

            public bool CacheFieldValues
            {
                get { return this.cacheFieldValues; }
                set { this.cacheFieldValues = value; }
            }

            public int MaxDropDownLength
            {
                get { return this.maxDropDownLength; }
                set { this.maxDropDownLength = value; }
            }

            public bool KeepExtension
            {
                get { return this.keepExtension; }
                set { this.keepExtension = value; }
            }

            public string CheckoutPath
            {
                get { return this.checkoutPath; }
                set { this.checkoutPath = value; }
            }

            public int DefaultVolume
            {
                get { return this.defaultVolume; }
                set { this.defaultVolume = value; }
            }

            public string DefaultTemplate
            {
                get { return this.defaultTemplate; }
                set { this.defaultTemplate = value; }
            }

            public bool UseElectronicIcon
            {
                get { return this.useElectronicIcon; }
                set { this.useElectronicIcon = value; }
            }

            public bool ColumnGroupedByFoldersAndDocuments
            {
                get { return this.columnGroupedByFoldersAndDocuments; }
                set { this.columnGroupedByFoldersAndDocuments = value; }
            }

            /// <summary>
            /// Backed by trackingVersion; the serialized name is the property name, so renaming
            /// either side alone changes nothing on the wire.
            /// </summary>
            public bool VersionTracking
            {
                get { return this.trackingVersion; }
                set { this.trackingVersion = value; }
            }

            public bool ShowMetadata
            {
                get { return this.showMetadata; }
                set { this.showMetadata = value; }
            }

            public bool SignExistingSignature
            {
                get { return this.signExistingSignature; }
                set { this.signExistingSignature = value; }
            }

            public bool RemoveExistingSignature
            {
                get { return this.removeExistingSignature; }
                set { this.removeExistingSignature = value; }
            }

            public bool UseDefaultImportSignature
            {
                get { return this.useDefaultImportSignature; }
                set { this.useDefaultImportSignature = value; }
            }

            public string ImportCertificateThumbprint
            {
                get { return this.importCertificateThumbprint; }
                set { this.importCertificateThumbprint = value; }
            }

            public string LastCertifcateThumbprint
            {
                get { return this.lastCertifcateThumbprint; }
                set { this.lastCertifcateThumbprint = value; }
            }

            public string ImportSignComment
            {
                get { return this.importSignComment; }
                set { this.importSignComment = value; }
            }

            public string LastSignComment
            {
                get { return this.lastSignComment; }
                set { this.lastSignComment = value; }
            }

            /// <summary>
            /// The getter hands back the stored array itself, so a caller that modifies it modifies
            /// this result's data.
            /// </summary>
            public byte[] ImportSigningImage
            {
                get { return this.importSigningImage; }
                set { this.importSigningImage = value; }
            }

            public byte[] LastImage
            {
                get { return this.lastImage; }
                set { this.lastImage = value; }
            }

            public string SigningImageDirectory
            {
                get { return this.signingImageDirectory; }
                set { this.signingImageDirectory = value; }
            }

            public int MetadataDialogStartTab
            {
                get { return this.metadataDialogStartTab; }
                set { this.metadataDialogStartTab = value; }
            }

            /// <summary>
            /// Auto-property with no initializer, so it reports 0 until set.
            /// </summary>
            public int DefaultViewWithinLinkTab { get; set; }

            public bool SignOnImport
            {
                get { return this.signOnImport; }
                set { this.signOnImport = value; }
            }

            public string ImportConversionList
            {
                get { return this.importConversionList; }
                set { this.importConversionList = value; }
            }

            /// <summary>
            /// Backed by textExtractOnImport. It is a separate flag from ExtractOnImport, which is
            /// backed by extractOnImport and defaults to true.
            /// </summary>
            public bool ExtractOfficeDocumentText
            {
                get { return this.textExtractOnImport; }
                set { this.textExtractOnImport = value; }
            }

            public bool GenerateSearchableText
            {
                get { return this.generateSearchableText; }
                set { this.generateSearchableText = value; }
            }

            public bool ExtractOnImport
            {
                get { return this.extractOnImport; }
                set { this.extractOnImport = value; }
            }

            /// <summary>
            /// Backed by enableIndex (default true). It is independent of IndexPages, which has its
            /// own field that also defaults to true.
            /// </summary>
            public bool EnableIndexPages
            {
                get { return this.enableIndex; }
                set { this.enableIndex = value; }
            }

            public bool IndexPages
            {
                get { return this.indexPages; }
                set { this.indexPages = value; }
            }

            public bool ImportPDFPages
            {
                get { return this.importPDFPages; }
                set { this.importPDFPages = value; }
            }

            public bool KeepPDFFile
            {
                get { return this.keepPDFFile; }
                set { this.keepPDFFile = value; }
            }

            public bool ImportPreservePdfAnnotations
            {
                get { return this.importPreservePdfAnnotations; }
                set { this.importPreservePdfAnnotations = value; }
            }

            public bool UseAlternatePdfTextMethod
            {
                get { return this.useAlternatePdfTextMethod; }
                set { this.useAlternatePdfTextMethod = value; }
            }

            public int AlternatePdfTextMethod
            {
                get { return this.alternatePdfTextMethod; }
                set { this.alternatePdfTextMethod = value; }
            }

            /// <summary>
            /// Defaults to 300. The setter accepts any int, so range checks are up to the code that
            /// consumes it.
            /// </summary>
            public int PdfImportResolution
            {
                get { return this.pdfImportResolution; }
                set { this.pdfImportResolution = value; }
            }

            public bool PdfImportMonochrome
            {
                get { return this.pdfImportMonochrome; }
                set { this.pdfImportMonochrome = value; }
            }

            public string DefaultImportFolder
            {
                get { return this.defaultImportFolder; }
                set { this.defaultImportFolder = value; }
            }

            /// <summary>
            /// The setter ignores null and empty input, so the folder can never be cleared.
            /// Example: assigning "" after "\\Docs" leaves "\\Docs", and on a new instance the
            /// value stays "\\".
            /// </summary>
            public string RecentImportFolder
            {
                get { return this.recentImportFolder; }
                set
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        this.recentImportFolder = value;
                    }
                }
            }

            public int ImportSelectedTab
            {
                get { return this.importSelectedTab; }
                set { this.importSelectedTab = value; }
            }

            /// <summary>
            /// The three conflict-dialog options default to 1, while ImportNameConflictOption and
            /// its version-control variant default to 0.
            /// </summary>
            public int ImportConflictDialog_NonVersioned1
            {
                get { return this.importConflictDialog_NonVersioned1; }
                set { this.importConflictDialog_NonVersioned1 = value; }
            }

            public int ImportConflictDialog_NonVersioned2
            {
                get { return this.importConflictDialog_NonVersioned2; }
                set { this.importConflictDialog_NonVersioned2 = value; }
            }

            public int ImportConflictDialog_Versioned
            {
                get { return this.importConflictDialog_Versioned; }
                set { this.importConflictDialog_Versioned = value; }
            }

            public int ImportNameConflictOption
            {
                get { return this.importNameConflictOption; }
                set { this.importNameConflictOption = value; }
            }

            public int ImportNameConflictVersionControlOption
            {
                get { return this.importNameConflictVersionControlOption; }
                set { this.importNameConflictVersionControlOption = value; }
            }

            /// <summary>
            /// Backed by attLeaveInMessage and defaults to true; AttachmentSeparated defaults to
            /// false.
            /// </summary>
            public bool AttachmentLeaveInMessage
            {
                get { return this.attLeaveInMessage; }
                set { this.attLeaveInMessage = value; }
            }

            public bool AttachmentSeparated
            {
                get { return this.attSeparated; }
                set { this.attSeparated = value; }
            }

            public bool AutoApplyEmailFields
            {
                get { return this.autoApplyEmailFields; }
                set { this.autoApplyEmailFields = value; }
            }

            /// <summary>
            /// Backed by the field fileDistribute.
            /// </summary>
            public bool FileDistribution
            {
                get { return this.fileDistribute; }
                set { this.fileDistribute = value; }
            }

            public int MsgImpOptionFlags
            {
                get { return this.msgImpOptionFlags; }
                set { this.msgImpOptionFlags = value; }
            }

            public string EmailDefaultTemplate
            {
                get { return this.emailDefaultTemplate; }
                set { this.emailDefaultTemplate = value; }
            }

            public OPLinkType EmailLinkType
            {
                get { return this.emailLinkType; }
                set { this.emailLinkType = value; }
            }

            public bool MailItemLinkToMessage
            {
                get { return this.mailItemLinkToMessage; }
                set { this.mailItemLinkToMessage = value; }
            }

            /// <summary>
            /// Like EmailLinkTypes, this starts as an empty array, and the getter returns the
            /// stored instance.
            /// </summary>
            public OPOutlookFieldMap[] EmailFieldMap
            {
                get { return this.emailFieldMap; }
                set { this.emailFieldMap = value; }
            }

            public OPLinkType[] EmailLinkTypes
            {
                get { return this.emailLinkTypes; }
                set { this.emailLinkTypes = value; }
            }

            public string OCREngineProgId
            {
                get { return this.ocrEngineProgId; }
                set { this.ocrEngineProgId = value; }
            }

            public string OCRLanguage
            {
                get { return this.ocrLanguage; }
                set { this.ocrLanguage = value; }
            }

            /// <summary>
            /// Defaults to 1, and OCRAutoRotate defaults to true; the OCR engine id and language
            /// start empty.
            /// </summary>
            public int OCROptimization
            {
                get { return this.ocrOptimization; }
                set { this.ocrOptimization = value; }
            }

            public bool OCRDecolumnize
            {
                get { return this.ocrDecolumnize; }
                set { this.ocrDecolumnize = value; }
            }

            public bool OCRAutoRotate
            {
                get { return this.ocrAutoRotate; }
                set { this.ocrAutoRotate = value; }
            }
        }

        /// <summary>
        /// Result that carries one string. Value starts as String.Empty, the string constructor
        /// passes true to OPResult and stores the argument as given, including null.
        /// </summary>
        public class OPStringResult : OPResult
        {
            private System.String v = String.Empty;

            public OPStringResult() { }
            public OPStringResult(Exception e) : base(e) { }
            public OPStringResult(string v) : base(true) { this.v = v; }
            public System.String Value { get { return v; } set { v = value; } }
        }

        /// <summary>
        /// Label and description of a relationship type, copied from EntryLinkTypeInfo by
        /// OPEntryLink.GetEntryLinks.
        /// </summary>
        public class OPEntryLinkType
        {
            public String Description { get; set; }
            /// <summary>
            /// The source label of a relationship.
            /// </summary>
            public String SourceName { get; set; }
            /// <summary>
            /// The target label of a relationship.
            /// </summary>
            public String TargetName { get; set; }
        }

        /// <summary>
        /// One relationship between two entries, with its type description and both ends resolved
        /// to OPEntry objects.
        /// </summary>
        public class OPEntryLink
        {
            public OPEntryLink() { }

            public OPEntryLinkType OPEntryLinkType { get; set; }

            public OPEntry Source { get; set; }
            public OPEntry Target { get; set; }
            public String Description { get; set; }

            /// <summary>
            /// Builds one OPEntryLink per link on the document, in the order doc.GetEntryLinks
            /// returns them; a document without links yields an empty list.
            /// </summary>
            public static List<OPEntryLink> GetEntryLinks(DocumentInfo doc)
            {
                List<OPEntryLink> linkList = new List<OPEntryLink>();
                ReadOnlyCollection<IEntryLinkInfo> links = doc.GetEntryLinks();
                foreach (IEntryLinkInfo ilink in links)
                {
                    // Direct cast: an IEntryLinkInfo that is not an EntryLinkInfo throws
                    // InvalidCastException and ends the whole call.
                    EntryLinkInfo link = (EntryLinkInfo)ilink;
                    // The link type is looked up through the session once per link, with no
                    // caching between links that share a type.
                    EntryLinkTypeInfo linkTypeInfo = EntryLinkType.GetInfo(link.EntryLinkTypeId, doc.Session);
                    OPEntryLinkType linkType = new OPEntryLinkType {
                        SourceName = linkTypeInfo.SourceLabel,
                        TargetName = linkTypeInfo.TargetLabel,
                        Description = linkTypeInfo.Description
                    };
                    // Source and target are resolved from their paths by two OPEntry.Create calls
                    // on the document's session, so each link costs two more lookups.
                    OPEntryLink e = new OPEntryLink
                    {
                        OPEntryLinkType = linkType,
                        Source = OPEntry.Create(doc.Session, link.SourcePath),
                        Target = OPEntry.Create(doc.Session, link.TargetPath),
                        Description = link.Description
                    };
                    linkList.Add(e);
                }

                return linkList;
            }
        }

        /// <summary>
        /// Option object for creating a version group. Comment is null unless set, and the string
        /// constructor assigns it through the property.
        /// </summary>
        public class OPNewVersionGroupOptions
        {
            private string comment;

            public OPNewVersionGroupOptions()
            { }

            public string Comment { get { return this.comment; } set { this.comment = value; } }

            public OPNewVersionGroupOptions(string comment)
            {
                Comment = comment;
            }
        }

        /// <summary>
        /// Flattened description of one member of a document's version group.
        /// </summary>
        public class OPVersionGroup
        {
            public OPVersionGroup() { }

            public string Name { get; set; }
            public int Version { get; set; }
            public string Creator { get; set; }
            public DateTime CreationDate { get; set; }
            public string Path { get; set; }
            public int EntryId { get; set; }
            public string Notes { get; set; }

            /// <summary>
            /// Returns every version in the group that holds entryId. It returns an empty list when
            /// the document has no version group or the group's Versions is null.
            /// </summary>
            public static IList<OPVersionGroup> GetVersionList(Session session, int entryId)
            {
                var versions = new List<OPVersionGroup>();
                DocumentInfo doc = Document.GetDocumentInfo(entryId, session);

                // TryGetVersionGroup can return null, and so can Versions; both are checked so
                // that an unversioned document is not an error.
                VersionGroup vg = doc.TryGetVersionGroup();
                if (vg != null && vg.Versions != null)
                {
                    foreach (VersionGroupEntry version in vg.Versions)
                    {
                        // Each version is loaded separately by its own entry id, so the cost grows
                        // with the number of versions.
                        DocumentInfo docVersion = Document.GetDocumentInfo(version.EntryId, session);
                        // Version and Notes come from the group entry, while name, id, creator,
                        // creation time and path come from that version's own DocumentInfo.
                        OPVersionGroup v = new OPVersionGroup {
                            Name = docVersion.Name,
                            EntryId = docVersion.Id,
                            Version = version.Version,
                            Creator = docVersion.Creator,
                            CreationDate = docVersion.CreationTime,
                            Path = docVersion.Path,
                            Notes = version.Note
                        };

                        versions.Add(v);
                    }
                }

                return versions;
            }
        }

        /// <summary>
        /// Summary of which kinds of change separate two document versions. The two version numbers
        /// default to -1 and Changes to its enum default.
        /// </summary>
        public class OPDocumentVersionDifferences
        {
            private OPVersionChanges changes;
            /// <summary>
            /// Create never assigns these, so they stay -1 unless a caller fills them in.
            /// </summary>
            private int prevVersion = -1;
            private int curVersion = -1;

            public OPDocumentVersionDifferences()
            {
            }

            public int PrevVersionNumber { get { return this.prevVersion; } set { this.prevVersion = value; } }

            public int CurVersionNumber { get { return this.curVersion; } set { this.curVersion = value; } }

            public OPVersionChanges Changes { get { return this.changes; } set { this.changes = value; } }

            /// <summary>
            /// Turns a DocumentDifferenceReport into OPVersionChanges flags; a null report returns
            /// a default instance.
            /// </summary>
            public static OPDocumentVersionDifferences Create(DocumentDifferenceReport stats)
            {
                if (stats == null)
                {
                    return new OPDocumentVersionDifferences();
                }

                // Each category of change ORs its own flag in, so several can be set together.
                // Example: FieldChangedCount 2 with TemplateChanged true gives Fields | Templates.
                OPVersionChanges changes = OPVersionChanges.None;
                if (stats.AnnotationAddedCount > 0 || stats.AnnotationChangedCount > 0 || stats.AnnotationDeletedCount > 0)
                {
                    changes = changes | OPVersionChanges.Annotation;
                }
                if (stats.EdocChanged)
                {
                    changes = changes | OPVersionChanges.ElectFile;
                }
                if (stats.FieldAddedCount > 0 || stats.FieldChangedCount > 0 || stats.FieldDeletedCount > 0)
                {
                    changes = changes | OPVersionChanges.Fields;
                }
                // Only added or deleted pages set Page; changed pages are reported through the
                // Image and Text flags below.
                if (stats.PagesAdded > 0 || stats.PagesDeleted > 0)
                {
                    changes = changes | OPVersionChanges.Page;
                }
                if (stats.ImagePageChangedCount > 0)
                {
                    changes = changes | OPVersionChanges.Image;
                }
                if (stats.TextPageChangedCount > 0)
                {
                    changes = changes | OPVersionChanges.Text;
                }
                if (stats.TemplateChanged)
                {
                    changes = changes | OPVersionChanges.Templates;
                }

                return new OPDocumentVersionDifferences { Changes = changes };
            }
        }

        public partial class OPDocumentVersion
        {
            /// <summary>
            /// Difference summary attached to this version, exposed as ChangeStat.
            /// </summary>
            private OPDocumentVersionDifferences diff;

            public OPDocumentVersionDifferences ChangeStat { get { return this.diff; } set { this.diff = value; } }

            public int VersionNumber { get { return this.versionNumber; } set { this.versionNumber = value; } }

            public string Creator { get { return this.creator; } set { this.creator = value; } }

            public DateTime CreationDateTime { get { return this.creationDate; } set { this.creationDate = value; } }

            public string Comment { get { return this.comment; } set { this.comment = value; } }

            /// <summary>
            /// Label and Signatures return and store the arrays themselves without copying.
            /// </summary>
            public string[] Label { get { return this.labels; } set { this.labels = value; } }

            public string[] Signatures { get { return this.signatures; } set { this.signatures = value; } }

            public string Extension { get { return this.extension; } set { this.extension = value; } }

            public string CreatorSID { get { return this.creatorSid; } set { this.creatorSid = value; } }

            /// <summary>
            /// Returns v1.Version minus v2.Version: negative when v1 is earlier, zero when equal
            /// and positive when later. It fits Comparison&lt;DocumentVersion&gt; for an ascending
            /// sort.
            /// </summary>
            private static int CompareVersion(DocumentVersion v1, DocumentVersion v2)
            {
                return (v1.Version - v2.Version);
            }
        }
        #endregion
        #region Static methods
        /// <summary>
        /// Verifies one document signature at the current UTC time, using every certificate in
        /// certStore as an extra store. The boolean options add verification flags.
        /// </summary>
        private static OPVerificationStatus VerifySignature(LfCertificateStore certStore,
             DocumentSignatureInfo sig, bool compareToLatestVersion, bool counterSignatures, bool validateChain)
        {
            // VerifyAsSigned is always set. The three arguments add capture comparison and
            // counter-signature checks, or skip chain validation when validateChain is false.
            SignatureVerificationFlags flags = SignatureVerificationFlags.VerifyAsSigned;
            if (compareToLatestVersion)
            {
                flags |= SignatureVerificationFlags.VerifyAsCaptured;
            }
            if (counterSignatures)
            {
                flags |= SignatureVerificationFlags.VerifyCounterSignatures;
            }
            if (!validateChain)
            {
                flags |= SignatureVerificationFlags.IgnoreChainVerify;
            }
            VerificationStatus vs = (VerificationStatus)(-1);
            SignatureVerificationOptions opts = new SignatureVerificationOptions();
            // The check runs against the current UTC time, not the signing time.
            opts.VerificationTime = DateTime.UtcNow;
            opts.VerificationFlags = flags;
            // Certificates from the repository's store are added to ExtraStore so that
            // verification can use them beyond the machine stores.
            foreach (LfX509Certificate cert in certStore.GetAllCertificates())
            {
                opts.ExtraStore.Add(cert.Certificate);
            }
            vs = sig.Verify(opts);
            // Only Invalid, Success and CannotTrust have their own mapping; every other status
            // becomes Unknown.
            switch (vs)
            {
                case VerificationStatus.Invalid:
                    return OPVerificationStatus.InvalidSignature;
                case VerificationStatus.Success:
                    return OPVerificationStatus.Success;
                case VerificationStatus.CannotTrust:
                    return OPVerificationStatus.UnTrustedSignature;
                default:
                    return OPVerificationStatus.Unknown;
            }
        }

        /// <summary>
        /// Parses raw certificate bytes and adds the certificate to the repository store under the
        /// current user. It returns the parsed certificate, or null when the store reports error
        /// code 9002.
        /// </summary>
        private static X509Certificate2 AddCertificateToLFCertStore(WAMRepository repo, byte[] publicCertRawData)
        {
            try
            {
                // Bytes that do not form a certificate make this constructor throw a
                // CryptographicException, which the catch below does not handle.
                X509Certificate2 cert = new X509Certificate2(publicCertRawData);
                LfCertificateStore certStore = new LfCertificateStore(repo.Session);
                certStore.AddCertificate(cert, repo.Session.UserIdentity, false);

                return cert;
            } catch (ObnevioRepositoryException e)
            {
                // Only code 9002 is absorbed and turned into a null return; any other repository
                // error is rethrown with its stack intact.
                if (e.ErrorCode != 9002)
                {
                    throw;
                }
                return null;
            }
        }

        /// <summary>
        /// Returns the bytes of a signing image for storage. The image is converted to PNG and
        /// shrunk when it is TIFF, when it is over the pixel limits, or when the file is over 128
        /// KiB. Otherwise the file is returned unchanged. The Bitmap loaded from fileName stays
        /// open until it has been examined or redrawn.
        /// </summary>
        private static byte[] GetResizedSigningImage(string fileName)
        {
            bool resize = false;
            bool changeFormat = false;
            // The Bitmap keeps the file open until it is disposed on either branch below.
            Image img = new Bitmap(fileName);
            // A TIFF always gets converted, even when it is small enough in both pixels and bytes.
            if (img.RawFormat.Equals(ImageFormat.Tiff))
            {
                changeFormat = true;
            }
            // Strictly greater, so an image exactly at a limit passes this check.
            if (img.Height > MAX_HEIGHT || img.Width > MAX_WIDTH)
            {
                resize = true;
            }
            // The file size is checked only when the pixel limits did not already force a resize.
            if (!resize)
            {
                FileInfo info = new FileInfo(fileName);
                resize = info.Length > 131072L;
            }
            if (changeFormat || resize)
            {
                // A TIFF that is within both limits keeps its pixel size here and is only
                // re-encoded.
                KeyValuePair<int, int> widthHeight = GetResizedWidthHeight(img.Width, img.Height);
                Image otherImage = new Bitmap(widthHeight.Key, widthHeight.Value);
                Graphics g = Graphics.FromImage(otherImage);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                // The source is drawn scaled into the new bitmap with high-quality bicubic
                // settings, after which the source is disposed.
                g.DrawImage(img, 0, 0, widthHeight.Key, widthHeight.Value);
                img.Dispose();
                MemoryStream ms = new MemoryStream();
                // Output from this branch is always PNG, whatever the input format was.
                otherImage.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
            else
            {
                // the image is small enough, use the file as it is
                img.Dispose();
                // The file is read again from disk after the Bitmap is released, so its original
                // format and bytes are returned unchanged.
                return File.ReadAllBytes(fileName);
            }
        }

        /// <summary>
        /// Returns the target (width, height) as Key and Value. Images below both limits are
        /// unchanged; otherwise one side is set to its limit and the other is scaled in proportion.
        /// </summary>
        private static KeyValuePair<int, int> GetResizedWidthHeight(int width, int height)
        {
            // Strict comparisons: a side exactly at its limit falls into the scaling branch, which
            // gives back the same size for that side.
            if (height < MAX_HEIGHT && width < MAX_WIDTH)
            {
                return new KeyValuePair<int, int>(width, height);
            }
            else
            {
                // Float division avoids integer truncation of the aspect ratio.
                float aspectRatio = (width + 0.0f) / height;
                float aspectRatioThreshold = 2.0f;
                // Images at least twice as wide as they are high are fitted by width. Example:
                // 3000 by 1000 has ratio 3, so the width becomes MAX_WIDTH and the height becomes
                // MAX_WIDTH / 3000 * 1000.
                if (aspectRatio >= aspectRatioThreshold)
                {
                    float ratio = MAX_WIDTH / (width + 0.0f);
                    // The cast to int truncates, so the scaled side rounds down.
                    int newHeight = (int)(ratio * height);
                    return new KeyValuePair<int, int>(MAX_WIDTH, newHeight);
                }
                else
                {
                    // All other images are fitted by height, with the width scaled by the same
                    // ratio and truncated.
                    float ratio = MAX_HEIGHT / (height + 0.0f);
                    int newWidth = (int)(ratio * width);
                    return new KeyValuePair<int, int>(newWidth, MAX_HEIGHT);
                }
            }
        }

        private string Decrypt(string password)
        {
            return password;
        }

        #endregion
        #region Static helper functions for various operations

        /// <summary>
        /// Loads the document for entryId. Any exception yields null instead of being thrown, so
        /// callers must check for null and lose the cause.
        /// </summary>
        private static DocumentInfo GetDocFromDatabase(Session session, int entryId)
        {
            try
            {
                return Document.GetDocumentInfo(entryId, session);
            }
            catch
            {
                return null;
            }
        }

        #endregion
    }
}
