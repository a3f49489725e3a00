/*
 * Exposes repository operations as session-enabled ASMX web methods. The operations cover
 * classification level, document versions and differences, entry metadata, templates, fields and
 * tags, and chunked export and import of document content. Every method follows the same shape: it
 * opens an OPDebug scope, finds the repository Session through the WAMConnectionManager tied to
 * the ASP.NET session, and calls a helper. Any exception becomes the error form of the returned
 * result object. Export and import move data in byte ranges or chunks through temporary files, and
 * the client carries a token from one call to the next to name the same file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.DirectoryServices;
using System.Resources;
using System.Collections;
using System.IdentityModel.Tokens;
using Microsoft.Web.Services3.Messaging;
using Obnevio.RepositoryAccess;
using Obnevio.DocumentServices;
using Obnevio.Workflow.BusinessProcess;
using Obnevio.LDAPUtility;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using LFSecurity.RASecurityProvider;
using Newtonsoft.Json;
using System.IO;
using Prometheus;
namespace Obnevio.WebAccessMobile.App_Services
{
    public partial class OfficeIntegrationService : System.Web.Services.WebService
    {
        /// <summary>
        /// Update the classification level of an entry in the Obnevio Classification Framework.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public OPResult UpdateEntryClassificationLevel(string repositoryName, int entryId, int clsLevel)
        {
            // The OPDebug scope owns the result. Each branch below stores into op.Result, and the
            // method returns that object, so the success and failure paths share one exit.
            using (OPDebug op = new OPDebug(repositoryName))
            using (OfficeIntegrationDocumentManager documentManager = OfficeIntegrationDocumentManager.GetDocumentManager())
            {
                try
                {
                    if (clsLevel >= 0)
                    {
                        WAMConnectionManager connectionManager = WAMConnectionManager.GetConnectionManager(Session);
                        Session session = connectionManager.GetRepositoryByName(repositoryName).Session;
                        var entryInfo = documentManager.GetDocument(session, entryId);
                        // The entry is saved only when the level actually changes. Asking for the
                        // current level costs one read and no write.
                        if (entryInfo.ClassificationLevel != clsLevel)
                        {
                            entryInfo.ClassificationLevel = clsLevel;
                            entryInfo.Save();
                        }
                    }
                    // Reached both after an update and after a skipped one, so success only means
                    // nothing threw.
                    op.Result = new OPResult(true);
                }
                catch (Exception e)
                {
                    op.Result = new OPResult(e);
                }

                return op.Result;
            }
        }

        [WebMethod(EnableSession = true)]
        public OPDataResult<OPDocumentVersion> GetDocumentVersion(string repositoryName, int entryId, int version)
        {
            using (OPDebug op = new OPDebug(repositoryName))
            using (OfficeIntegrationDocumentManager documentManager = OfficeIntegrationDocumentManager.GetDocumentManager())
            {
                try
                {
                    WAMConnectionManager connectionManager = WAMConnectionManager.GetConnectionManager(Session);
                    Session session = connectionManager.GetRepositoryByName(repositoryName).Session;
                    DocumentInfo document = documentManager.GetDocument(session, entryId);
                    // First() throws InvalidOperationException when no version has the requested
                    // number, and the catch below turns that into an error result. The cast to
                    // DocumentVersion also throws if the history item is another IDocumentVersion
                    // type.
                    var opDocumentVersion = OPDocumentVersion.Create((DocumentVersion)document.GetVersionHistory().Where(ver => ver.Version == version).First());
                    op.Result = new OPDataResult<OPDocumentVersion>(opDocumentVersion);
                }
                catch (Exception e)
                {
                    op.Result = new OPDataResult<OPDocumentVersion>(e);
                }

                // op.Result is typed as the base result, so the caller gets it back through an
                // as-cast to the concrete generic type built in either branch.
                return op.Result as OPDataResult<OPDocumentVersion>;
            }
        }

        [WebMethod(EnableSession = true)]
        public OPResult DeleteVersion(string repositoryName, int entryId, int version)
        {
            using (OPDebug op = new OPDebug(repositoryName))
            using (OfficeIntegrationDocumentManager documentManager = OfficeIntegrationDocumentManager.GetDocumentManager())
            {
                try
                {
                    WAMConnectionManager connectionManager = WAMConnectionManager.GetConnectionManager(Session);
                    Session session = connectionManager.GetRepositoryByName(repositoryName).Session;
                    DocumentInfo document = documentManager.GetDocument(session, entryId);
                    //if the version does not exist,FirstOrDefault will return null, not throw an exception
                    IDocumentVersion versionToDelete = document.GetVersionHistory().Where(v => v.Version == version).FirstOrDefault();
                    // op.Result is assigned on the success path only when a matching version is
                    // found and deleted.
                    if (versionToDelete != null)
                    {
                        // Delete marks the version, and the following Save persists it. Both calls
                        // are needed for the removal to take effect.
                        versionToDelete.Delete();
                        versionToDelete.Save();
                        op.Result = new OPResult(true);
                    }
                }
                catch (Exception e)
                {
                    op.Result = new OPResult(e);
                }

                return op.Result;
            }
        }

        [WebMethod(EnableSession = true)]
        public OPDataResult<OPVersionHistory> RetrieveVersionHistory(string repositoryName, int entryId)
        {
            using (OPDebug op = new OPDebug(repositoryName))
            using (OfficeIntegrationDocumentManager documentManager = OfficeIntegrationDocumentManager.GetDocumentManager())
            {
                try
                {
                    WAMConnectionManager connectionManager = WAMConnectionManager.GetConnectionManager(Session);
                    Session session = connectionManager.GetRepositoryByName(repositoryName).Session;
                    DocumentInfo document = documentManager.GetDocument(session, entryId);
                    // The whole history of the document is converted by
                    // OPDocumentVersion.CreateVersionHistory in one call, with no paging.
                    op.Result = new OPDataResult<OPVersionHistory>(OPDocumentVersion.CreateVersionHistory(document));
                }
                catch (Exception e)
                {
                    op.Result = new OPDataResult<OPVersionHistory>(e);
                }

                return op.Result as OPDataResult<OPVersionHistory>;
            }
        }

        [WebMethod(EnableSession = true)]
        public OPDataResult<OPDocumentVersionDifferences> GetVersionDiff(string repositoryName, int entryId, int version1, int version2)
        {
            using (OPDebug op = new OPDebug(repositoryName))
            using (OfficeIntegrationDocumentManager documentManager = OfficeIntegrationDocumentManager.GetDocumentManager())
            {
                try
                {
                    WAMConnectionManager connectionManager = WAMConnectionManager.GetConnectionManager(Session);
                    Session session = connectionManager.GetRepositoryByName(repositoryName).Session;
                    DocumentInfo document = documentManager.GetDocument(session, entryId);
                    // The two version numbers go straight to the repository's difference report.
                    // The report is then converted to the service's DTO.
                    DocumentDifferenceReport rp = document.GetVersionDifferences(version1, version2);
                    op.Result = new OPDataResult<OPDocumentVersionDifferences>(OPDocumentVersionDifferences.Create(rp));
                }
                catch (Exception e)
                {
                    op.Result = new OPDataResult<OPDocumentVersionDifferences>(e);
                }

                return op.Result as OPDataResult<OPDocumentVersionDifferences>;
            }
        }

        /// <summary>
        /// Retrieve entry metadata
        /// </summary>
        [WebMethod(EnableSession = true)]
        public OPMetadataResult GetEntryMetadata(string repositoryName, int entryId)
        {
            // This debug scope also receives entryId, unlike most methods here, which pass only
            // the repository name.
            using (OPDebug op = new OPDebug(repositoryName, entryId))
            {
                try
                {
                    WAMConnectionManager connectionManager = WAMConnectionManager.GetConnectionManager(Session);
                    WAMRepository repository = connectionManager.GetRepositoryByName(repositoryName);
                    // This method reads through the WAMRepository object rather than its Session,
                    // and it needs no document manager.
                    op.Result = new OPMetadataResult(OPMetadataValue.Get(repository, entryId));
                }
                catch (Exception ex)
                {
                    op.Result = new OPMetadataResult(ex);
                }
                return op.Result as OPMetadataResult;
            }
        }

        /// <summary>
        /// Set entry metadata
        /// </summary>
        [WebMethod(EnableSession = true)]
        public OPMetadataResult SetEntryMetadata(string repositoryName, int entryId, OPMetadataValue metadata)
        {
            using (OPDebug op = new OPDebug(repositoryName, entryId))
            using (OfficeIntegrationDocumentManager documentManager = OfficeIntegrationDocumentManager.GetDocumentManager())
            {
                try
                {
                    WAMConnectionManager connectionManager = WAMConnectionManager.GetConnectionManager(Session);
                    WAMRepository repository = connectionManager.GetRepositoryByName(repositoryName);
                    // The document manager is passed in so the metadata write can load the entry
                    // through it. The result carries no data, and success is only the absence of
                    // an exception.
                    OPMetadataValue.Set(documentManager, repository, entryId, metadata);
                    op.Result = new OPMetadataResult();
                }
                catch (Exception ex)
                {
                    op.Result = new OPMetadataResult(ex);
                }
                return op.Result as OPMetadataResult;
            }
        }

        #region Template
        /// <summary>
        /// Obtains the information about a template.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public OPTemplateResult GetFullTemplate(string repositoryName, int templateId, int maxListCount)
        {
            using (OPDebug op = new OPDebug(repositoryName))
            {
                try
                {
                    WAMConnectionManager connectionManager = WAMConnectionManager.GetConnectionManager(Session);
                    Session session = connectionManager.GetRepositoryByName(repositoryName).Session;

                    // maxListCount is handed to the template loader unchanged. It caps how many
                    // list entries are returned for list-type fields.
                    op.Result = new OPTemplateResult(
                        OPTemplate.GetFullTemplate(session, templateId, maxListCount));
                }
                catch (Exception e)
                {
                    op.Result = new OPTemplateResult(e);
                }

                return op.Result as OPTemplateResult;
            }
        }


        /// <summary>
        /// Retrieves the list of fields (name and value) that needs update.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public OPDataResult<OPFieldValue[]> GetFormFieldsNeedUpdate(string repositoryName, int templateId, bool firstLoadOrTemplateChange, OPFieldValue[] fieldData, OPFieldValue fieldDatum)
        {
            // The full set of current form values and the one field that changed are sent
            // together. The template logic then decides which other fields need new values.
            using (OPDebug op = new OPDebug(repositoryName))
            {
                try
                {
                    WAMConnectionManager connectionManager = WAMConnectionManager.GetConnectionManager(Session);
                    Session session = connectionManager.GetRepositoryByName(repositoryName).Session;

                    // The dictionary is keyed by field name, so two entries with the same
                    // FieldName make Add throw ArgumentException. The catch returns that as an
                    // error result.
                    var fields = new Dictionary<string, object[]>();
                    foreach (OPFieldValue fieldValue in fieldData)
                    {
                        fields.Add(fieldValue.FieldName, fieldValue.FieldValue);
                    }

                    // Only the changed field's id and values are passed on. Its name and the rest
                    // of fieldDatum are not used.
                    int fieldId = fieldDatum.FieldId;
                    object[] values = fieldDatum.FieldValue;
                    op.Result = new OPDataResult<OPFieldValue[]>(
                        OPTemplate.GetFormFieldsNeedUpdate(session, templateId, fieldId, firstLoadOrTemplateChange, fields, values));
                }
                catch (Exception e)
                {
                    op.Result = new OPDataResult<OPFieldValue[]>(e);
                }
                return op.Result as OPDataResult<OPFieldValue[]>;

            }
        }

        /// <summary>
        /// Retrieves a template with the given name.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public OPTemplateResult GetTemplateByName(string repositoryName, string templateName)
        {
            using (OPDebug op = new OPDebug(repositoryName))
            {
                try
                {
                    WAMConnectionManager connectionManager = WAMConnectionManager.GetConnectionManager(Session);
                    Session session = connectionManager.GetRepositoryByName(repositoryName).Session;

                    op.Result = new OPTemplateResult(OPTemplate.GetTemplateByName(
                        session, templateName));
                }
                catch (Exception e)
                {
                    op.Result = new OPTemplateResult(e);
                }

                return op.Result as OPTemplateResult;
            }
        }

        [WebMethod(EnableSession = true)]
        public OPDataResult<OPField[]> GetFieldsByName(string repositoryName, string[] fieldsName, int maxListCount)
        {
            using (OPDebug op = new OPDebug(repositoryName))
            {
                try
                {
                    WAMConnectionManager connectionManager = WAMConnectionManager.GetConnectionManager(Session);
                    Session session = connectionManager.GetRepositoryByName(repositoryName).Session;

                    // The array of requested names and maxListCount go to OPField in one call, and
                    // the returned fields are wrapped as the data result.
                    op.Result = new OPDataResult<OPField[]>(
                        OPField.RetrieveFieldsByName(session, fieldsName, maxListCount));
                }
                catch (Exception e)
                {
                    op.Result = new OPDataResult<OPField[]>(e);
                }
                return op.Result as OPDataResult<OPField[]>;
            }
        }


        [WebMethod(EnableSession = true)]
        public OPDataResult<OPTag[]> GetTagsByName(string repositoryName, string[] tagsName)
        {
            using (OPDebug op = new OPDebug(repositoryName))
            {
                try
                {
                    WAMConnectionManager connectionManager = WAMConnectionManager.GetConnectionManager(Session);
                    Session session = connectionManager.GetRepositoryByName(repositoryName).Session;

                    // Tags are looked up by name in one call, in the same way as fields above.
                    op.Result = new OPDataResult<OPTag[]>(
                        OPTag.RetrieveTagsByName(session, tagsName));
                }
                catch (Exception e)
                {
                    op.Result = new OPDataResult<OPTag[]>(e);
                }
                return op.Result as OPDataResult<OPTag[]>;
            }
        }
        #endregion

        #region Document
        /// <summary>
        /// The client drives a ranged download. The first call has no token, so the document is
        /// exported once to a temporary file. Later calls pass the returned token back with a new
        /// Start and End to fetch further slices of that same file.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public OPExportResult ExportDocument(string repositoryName, int docId, OPElectDocExportRange range,
            OPAuditReason reason)
        {
            using (OPDebug op = new OPDebug(repositoryName))
            {
                try
                {
                    OPExportResult exportResult = new OPExportResult();
                    // The range's token string is parsed. A value that does not parse yields null,
                    // and null starts a fresh export.
                    Token token = Token.TryParse(range.Token);
                    // Extension and Size are filled only on the first call. Continuation calls
                    // return just the token and the requested bytes.
                    bool isNewExport = token == null;
                    if (isNewExport)
                    {
                        // The client hasn't requested any data yet, prepare the export
                        token = ExportElectDocumentToTemp(repositoryName, docId, reason,
                            out string extension, out long totalSize);
                        exportResult.Extension = extension;
                        exportResult.Size = totalSize;
                        exportResult.Token = token.ToString();
                    }
                    exportResult.Token = token.ToString();

                    // Send the electronic document to the client
                    using (FileStream stream = WAMUploadManager.OpenFileReadStream(token))
                    {
                        exportResult.RangeData = ReadStreamRange(stream, range.Start, range.End);
                    }

                    op.Result = exportResult;
                }
                catch (Exception e)
                {
                    op.Result = new OPExportResult(e);
                }
                return op.Result as OPExportResult;
            }
        }

        /// <summary>
        /// Works like ExportDocument for one numbered version. The difference is how the first call
        /// is detected and how the temporary file is opened.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public OPExportResult ExportDocumentVersion(string repositoryName, int docId, int version,
            OPElectDocExportRange range, OPAuditReason reason)
        {
            using (OPDebug op = new OPDebug(repositoryName))
            using (OfficeIntegrationDocumentManager documentManager = OfficeIntegrationDocumentManager.GetDocumentManager())
            {
                try
                {
                    OPExportResult exportResult = new OPExportResult();

                    Token token = Token.TryParse(range.Token);
                    // Here a new export is decided from an empty token string, not from a failed
                    // parse. A non-empty token that does not parse leaves token null, so the
                    // ToString calls below throw into the catch.
                    bool isNewExport = range == null || string.IsNullOrEmpty(range.Token);
                    if (isNewExport)
                    {
                        // The client hasn't requested any data yet, prepare the export
                        token = ExportDocVerToTemp(documentManager, repositoryName, docId, version, reason, out string extension, out long totalSize);
                        exportResult.Extension = extension;
                        exportResult.Size = totalSize;
                        exportResult.Token = token.ToString();
                    }
                    exportResult.Token = token.ToString();

                    // Send the electronic document to the client
                    IStoredContent EFileContent = new TempContent { Token = token };
                    string EFilePath = WAMUploadManager.GetLocalFile(EFileContent);
                    using (FileStream stream = new FileStream(EFilePath, FileMode.Open, FileAccess.Read))
                    {
                        exportResult.RangeData = ReadStreamRange(stream, range.Start, range.End);
                    }

                    op.Result = exportResult;
                }
                catch (Exception e)
                {
                    op.Result = new OPExportResult(e);
                }
                return op.Result as OPExportResult;
            }
        }

        /// <summary>
        /// Page images are exported in batches. The first call exports starting at CurrentPageId
        /// and reports how many pages are left and which page comes next, and the client then reads
        /// the image file by ranges using the token.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public OPDocImagesExportResult ExportDocumentImages(string repositoryName, int docId, OPDocImagesExportRange range)
        {
            using (OPDebug op = new OPDebug(repositoryName))
            {
                try
                {
                    OPDocImagesExportResult exportResult = new OPDocImagesExportResult();
                    Token imagesToken = Token.TryParse(range.Token);
                    // On a continuation call these paging values come from the client and are
                    // echoed back unchanged. Only a new export recomputes them.
                    int nextPageId = range.NextPageId;
                    int pageLeft = range.PageLeft;
                    bool isNewExport = imagesToken == null;
                    if (isNewExport)
                    {
                        // The client hasn't requested any data yet, prepare the export
                        imagesToken = ExportDocumentImageToTemp(repositoryName, docId, range.CurrentPageId, out pageLeft,
                            out nextPageId, out long totalSize);
                        exportResult.Size = totalSize;
                    }
                    exportResult.PageLeft = pageLeft;
                    exportResult.NextPageId = nextPageId;
                    // If the image export produced no token, the result carries the page counters
                    // but no token and no data.
                    if (imagesToken != null)
                    {
                        exportResult.Token = imagesToken.ToString();

                        // Send the images to the client
                        IStoredContent ImagesContent = new TempContent { Token = imagesToken };
                        string ImagesPath = WAMUploadManager.GetLocalFile(ImagesContent);
                        using (FileStream stream = new FileStream(ImagesPath, FileMode.Open, FileAccess.Read))
                        {
                            exportResult.RangeData = ReadStreamRange(stream, range.Start, range.End);
                        }
                    }

                    op.Result = exportResult;
                }
                catch (Exception e)
                {
                    op.Result = new OPDocImagesExportResult(e);
                }
                return op.Result as OPDocImagesExportResult;
            }
        }

        /// <summary>
        /// Requests carry fixed-size buffers plus a separate count of valid bytes. This returns
        /// only the valid prefix. For example, a 4096-byte buffer with length 1000 yields a new
        /// 1000-byte array.
        /// </summary>
        private static byte[] TrimBuffer(byte[] buffer, int length)
        {
            if (buffer != null && buffer.Length > length)
            {
                byte[] trimmedBuffer = new byte[length];
                Array.Copy(buffer, trimmedBuffer, length);
                return trimmedBuffer;
            }
            // A null buffer, or one no longer than length, is returned as is without copying.
            return buffer;
        }

        /// <summary>
        /// End is exclusive: the slice holds the bytes from start up to end minus one, clipped at
        /// the end of the file. For example, with a 100-byte file, start 90 and end 200, size is
        /// min(10, 110) = 10 bytes.
        /// </summary>
        private static byte[] ReadStreamRange(FileStream stream, long start, long end)
        {
            // Start may equal the file length, which produces a zero-length array. The client can
            // use this to detect the end of the data.
            if (start < 0 || start > stream.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(start));
            }
            if (end < start)
            {
                throw new ArgumentOutOfRangeException(nameof(end));
            }
            // The size is clipped by whichever comes first, the end of the file or the requested
            // end.
            long size = Math.Min(stream.Length - start, end - start);
            // A single web response is limited to a byte array, so a range over int.MaxValue bytes
            // is rejected before allocation.
            if (size > int.MaxValue)
            {
                throw new ArgumentOutOfRangeException(nameof(end));
            }
            stream.Seek(start, SeekOrigin.Begin);
            byte[] data = new byte[size];
            // The return value of Read is not checked. The array always has the computed size.
            stream.Read(data, 0, data.Length);
            return data;
        }

        /// <summary>
        /// Receives a document's electronic file, and optionally its text, in chunks. The first
        /// chunk creates temporary files, later chunks append using the returned tokens, and the
        /// last chunk imports the whole thing into the document.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public OPElectImportResult ImportElectDocument(string repositoryName, int docId,
            OPElectDocImportData efile)
        {
            using (OPDebug op = new OPDebug(repositoryName))
            using (OfficeIntegrationDocumentManager documentManager = OfficeIntegrationDocumentManager.GetDocumentManager())
            {
                try
                {
                    // Set up
                    bool isNewImport = efile == null || string.IsNullOrEmpty(efile.ElectFileToken);
                    // The import completes only when neither the electronic data nor the text has
                    // more chunks. A call can therefore be both the first and the last.
                    bool isImportCompleted = efile != null && !efile.HasMoreElect && !efile.HasMoreText;
                    // Both tokens start as null. The text token stays null, and is returned as an
                    // empty string, when the upload has no text.
                    Token electFileToken = null;
                    Token textFileToken = null;

                    // Import
                    if (isNewImport)
                    {
                        // Create temp files and initialize data
                        electFileToken = WAMUploadManager.CreateFile(
                            documentManager.m_sessionId, TrimBuffer(efile.Data, efile.ElectDadaLength));
                        // Temporary files are created under the document manager's session id. The
                        // client must keep using this same session for the later chunks.
                        if (efile.HasText)
                        {
                            textFileToken = WAMUploadManager.CreateFile(
                                documentManager.m_sessionId, TrimBuffer(efile.TextData, efile.TextLength));
                        }
                    }
                    else
                    {
                        // Write data to temp files
                        electFileToken = Token.TryParse(efile.ElectFileToken);
                        // The text token is parsed even when this chunk has no text. It is
                        // rewritten only when HasText is set.
                        textFileToken = Token.TryParse(efile.TextToken);
                        // WriteFile returns a token, and that returned token replaces the parsed
                        // one so the client always gets the current one back.
                        electFileToken = WAMUploadManager.WriteFile(
                            electFileToken, TrimBuffer(efile.Data, efile.ElectDadaLength));
                        if (efile.HasText)
                        {
                            textFileToken = WAMUploadManager.WriteFile(
                                textFileToken, TrimBuffer(efile.TextData, efile.TextLength));
                        }
                    }

                    // The data in this call has already been written above, so the import reads
                    // complete files.
                    if (isImportCompleted)
                    {
                        ImportElectFromTemp(documentManager, repositoryName, docId,
                            electFileToken, textFileToken, efile.AutoGenerateText, efile.Extension);
                    }

                    // The tokens are echoed back on every call so the client can send them with
                    // its next chunk.
                    op.Result = new OPElectImportResult
                    {
                        ElectFileToken = electFileToken == null ? "" : electFileToken.ToString(),
                        TextToken = textFileToken == null ? "" : textFileToken.ToString()
                    };
                }
                catch (Exception ex)
                {
                    op.Result = new OPElectImportResult(ex);
                }

                return op.Result as OPElectImportResult;
            }
        }

        [WebMethod(EnableSession = true)]
        public OPTextPageImportResult ImportTextPage(string repositoryName, int docId,
            OPTextPageImportData textPage)
        {
            using (OPDebug op = new OPDebug(repositoryName))
            using (OfficeIntegrationDocumentManager documentManager = OfficeIntegrationDocumentManager.GetDocumentManager())
            {
                try
                {
                    // Set up
                    if (textPage.PageNumber <= 0 && textPage.LastPage)
                    {
                        // If it is the only page, empty text file.
                        WAMConnectionManager connectionManager = WAMConnectionManager.GetConnectionManager(Session);
                        // This branch handles the only page arriving with PageNumber zero or less.
                        // It clears the document's existing pages instead of importing any text.
                        Session session = connectionManager.GetRepositoryByName(repositoryName).Session;
                        DocumentInfo document = documentManager.GetDocument(session, docId);

                        // The time is taken before DeletePages, so the timestamp given to
                        // PurgePages comes before the deletion.
                        DateTime start = DateTime.UtcNow;
                        document.DeletePages(document.AllPages);
                        PurgePages(session, start, document.Uuid);
                        // This branch returns no text token, because no temporary file was
                        // created.
                        op.Result = new OPTextPageImportResult() { Success = true };
                    }
                    else
                    {
                        // Text pages use the same chunked protocol as the electronic file: an
                        // empty token starts a new temporary file, and a non-empty one appends to
                        // it.
                        bool isNewImport = textPage == null || string.IsNullOrEmpty(textPage.TextToken);
                        // Completion depends only on HasMoreText. The page number and the
                        // last-page flag then go to the import helper.
                        bool isImportCompleted = textPage != null && !textPage.HasMoreText;
                        Token textFileToken = null;

                        // Import
                        if (isNewImport)
                        {
                            // Create temp files and initialize data
                            textFileToken = WAMUploadManager.CreateFile(
                                documentManager.m_sessionId, TrimBuffer(textPage.TextData, textPage.TextLength));
                        }
                        else
                        {
                            // Write data to temp files
                            textFileToken = Token.TryParse(textPage.TextToken);
                            // The token returned by WriteFile is the one passed back to the
                            // client.
                            textFileToken = WAMUploadManager.WriteFile(
                                textFileToken, TrimBuffer(textPage.TextData, textPage.TextLength));
                        }

                        // Once the final chunk is written, the text file is imported as the page
                        // numbered PageNumber. LastPage tells the helper whether this page ends
                        // the document.
                        if (isImportCompleted)
                        {
                            ImportTextPageFromTemp(documentManager, repositoryName, docId,
                                textFileToken, textPage.PageNumber, textPage.LastPage);
                        }

                        // The token is returned on every call, including the final one.
                        op.Result = new OPTextPageImportResult
                        {
                            TextToken = textFileToken == null ? "" : textFileToken.ToString()
                        };
                    }
                }
                catch (Exception ex)
                {
                    op.Result = new OPTextPageImportResult(ex);
                }

                return op.Result as OPTextPageImportResult;
            }
        }

        /// <summary>
        /// Handle import request from the CSI.
        /// </summary>
        [WebMethod(EnableSession = false)]
        public OPFileImportResult ImportFile(string repositoryName, OPFileImportData importData)
        {
            // This method runs with EnableSession set to false. Temporary files are therefore
            // created under the fixed "<global>" scope rather than a per-session id, and no
            // repository session is opened.
            using (OPDebug op = new OPDebug(repositoryName))
            {
                try
                {
                    // An import token is required on every chunk, not only on the last one that
                    // uses it.
                    if (string.IsNullOrEmpty(importData.ImportToken))
                    {
                        throw new Exception("Invalid import token");
                    }

                    // Set up
                    bool isNewImport = string.IsNullOrEmpty(importData.FileToken);
                    // An upload that arrives in one request is both new and complete, so it is
                    // created and committed in the same call.
                    bool isImportCompleted = !importData.HasMoreData;
                    // Unlike the other import methods, fileToken is always assigned before use, so
                    // the result below calls ToString on it without a null check.
                    Token fileToken = null;

                    // Import
                    if (isNewImport)
                    {
                        // Create temp files and initialize data
                        fileToken = WAMUploadManager.CreateFile(
                            "<global>",
                            TrimBuffer(importData.Data, importData.DataLength));
                    }
                    else
                    {
                        // Write data to temp files
                        fileToken = Token.TryParse(importData.FileToken);
                        // A file token that fails to parse reaches WriteFile as null, and whatever
                        // happens there is caught and returned as an error.
                        fileToken = WAMUploadManager.WriteFile(
                            fileToken, TrimBuffer(importData.Data, importData.DataLength));
                    }

                    if (isImportCompleted)
                    {
                        // The import token is parsed with Token.Parse rather than TryParse, so a
                        // malformed value throws here and becomes an error result. The finished
                        // file is committed against that import token.
                        WAMUploadManager.CommitFile(fileToken,
                            Token.Parse(importData.ImportToken));
                    }

                    op.Result = new OPFileImportResult
                    {
                        FileToken = fileToken.ToString()
                    };
                }
                catch (Exception ex)
                {
                    op.Result = new OPFileImportResult(ex);
                }

                return op.Result as OPFileImportResult;
            }
        }

        /// <summary>
        /// Check import progress or refresh import status. If the percentage is negative, get import progress; otherwise, refresh import status.
        /// </summary>
        [WebMethod(EnableSession = false)]
        public OPResult RefreshImportFileStatus(string repositoryName, OPFileImportStatus status)
        {
            // One entry point serves both polling and reporting: a negative Percentage means read
            // the stored status, and any other value means store the supplied status.
            using (OPDebug op = new OPDebug(repositoryName))
            {
                try
                {
                    // The file token is the key into the shared status dictionary, so it must be
                    // present for both reads and writes.
                    if (string.IsNullOrEmpty(status.FileToken))
                    {
                        throw new Exception("Invalid file token");
                    }

                    // Retrieve import status
                    Obnevio.WebAccess.WebStorage.IStateServer stateServer
                        = Obnevio.WebAccess.WebStorage.WebStorageUtil.GetWebStorage("<global>");
                    // The dictionary lives in the "<global>" web storage under the name
                    // "CSIImportStatus". The second argument asks for it to be created if it does
                    // not exist, so all sessions see the same status entries.
                    IDictionary<string, OPFileImportStatus> importStatus
                        = stateServer.GetDictionary<OPFileImportStatus>("CSIImportStatus", true);

                    // Example: a poll with Percentage -1 reads the entry, while a report with
                    // Percentage 40 overwrites it with the sent object.
                    if (status.Percentage < 0)
                    {
                        // Return status
                        if (!importStatus.TryGetValue(status.FileToken, out OPFileImportStatus result))
                        {
                            throw new Exception("Invalid file token");
                        }

                        // A completed status is removed as it is returned. The next poll for the
                        // same token finds nothing and gets the "Invalid file token" error.
                        if (result.IsComplete)
                        {
                            importStatus.Remove(status.FileToken);
                        }

                        op.Result = result;
                    }
                    else
                    {
                        // Update status
                        importStatus[status.FileToken] = status;
                        // The stored status is echoed back to the reporter unchanged. The
                        // op.Result as-cast at the end then returns it as an OPFileImportStatus.
                        op.Result = status;
                    }
                }
                catch (Exception e)
                {
                    op.Result = new OPFileImportStatus(e);
                }

                return op.Result as OPFileImportStatus;
            }
        }
        #endregion
    }
}
