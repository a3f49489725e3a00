/*
 * Exports one selected document, or the entry it refers to, as image files or a PDF into a
 * temporary directory so the result can be downloaded later. StartExportFunc runs inside a worker
 * task: it handles a required audit reason, cancellation and print or export rights, resolves the
 * entry and an optional version, and then hands off to ExportAsImage. ExportAsImage reads the
 * user's export settings and uses GetIsMultipage to choose between two outputs: a zip holding one
 * image per page, or a single file written by the PDF exporter, the page exporter or the native
 * single-page exporter. GetMimeType sets the download type and extension. Progress and outcome
 * live in m_status, and SaveState persists them at each stage; every failure ends as FAILED with a
 * standardized message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Obnevio.DocumentServices;
using Obnevio.PdfServices;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Imaging;
using Obnevio.WebAccessMobileCommon.Security;
using Obnevio.WebAccessMobileCommon.UserSettings;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileConfig;
using Obnevio.WebAccessMobileConfig.Util;
using Obnevio.WebAccessMobileResources;

namespace Obnevio.WebAccessMobileCommon.Export
{
    /// <summary>
    /// private data class for exporting
    /// </summary>
    [Serializable]
    public class WAMExportImageEntry : WAMExportEntry
    {
        /// <summary>
        /// Holds no state of its own; the session id and token go to the base class, and
        /// StartExportFunc reads them back as m_sessionId and m_token when it creates the worker
        /// task.
        /// </summary>
        public WAMExportImageEntry(string sessionId, Token token)
            : base(sessionId, token)
        {
        }

        /// <summary>
        /// Export the documents to files as image formats, the exported files then can be downloaded.
        /// </summary>
        /// <param name="arguments">Single export entry arguments</param>
        protected override void StartExportFunc(SingleExportEntryArgs arguments)
        {
            // The worker task is disposed when the method leaves, whether the export succeeded,
            // failed or was canceled; ExportAsImage pings it once per page in the zip branch.
            using (WAMWorkerTask task = new WAMWorkerTask("ExportImageEntry", m_sessionId, m_token, 30))
            {
                // Every exception raised here, including the missing-rights exceptions below, is
                // caught at the end of this method and turned into a FAILED status with a
                // standardized FailMsg rather than propagating to the caller.
                try
                {
                    Session session = arguments.Session;
                    WAMExportType exportType = arguments.ExportType;
                    string[] ids = arguments.Ids;
                    WAMRepository repo = arguments.WAMRepository;
                    string tempDirPath = arguments.TempDirPath;
                    // Pages holds one page list per selected id; only the first is used, and a
                    // null array means every page.
                    List<int>[] pages = arguments.Pages;
                    string watermark = arguments.Watermark;
                    List<int> tagWatermarks = arguments.TagWatermarks;
                    string suggestedFormat = arguments.Format;

                    // Persists the current status before the audit-reason check and any wait that
                    // follows it.
                    SaveState();

                    // The audit event type depends on the Printing flag: a print job checks for
                    // PrintEntry and an export checks for ExportEntry, both under the
                    // ExportOrPrintEvent class.
                    if (NeedsAuditReason(session, AuditClasses.ExportOrPrintEvent, Printing ? RepositoryAccess.Audit.AuditEventType.PrintEntry : RepositoryAccess.Audit.AuditEventType.ExportEntry))
                    {
                        // The wait is keyed by the repository's SessionID, not by m_sessionId.
                        WaitOnAuditReason(repo.SessionID);
                    }

                    // Checked after the audit wait so a cancel made during it stops the export;
                    // this path sets no FailMsg and throws nothing.
                    if (IsCanceled())
                    {
                        m_status.State = WAMExportState.FAILED;
                        SaveState();
                        return;
                    }

                    // Only a single selected id is exported here; with any other count the try
                    // block ends without changing the state saved above.
                    if (ids.Length == 1)
                    {
                        if (Printing)
                        {
                            // Printing requires print rights and exporting requires export rights;
                            // either missing right throws, and the catch below records the
                            // localized message.
                            if (!SecurityUtil.CalculateAllowPrint(session, ids))
                            {
                                throw new Exception(StringTable.GetString("NO_PRINT_RIGHTS_EXCEPTION"));
                            }
                        }
                        else
                        {
                            if (!SecurityUtil.CalculateAllowExport(session,ids))
                            {
                                throw new Exception(StringTable.GetString("NO_EXPORT_RIGHTS_EXCEPTION"));
                            }
                        }

                        // The id must parse as an integer; a non-numeric id throws a
                        // FormatException, which the catch below records as a failure.
                        EntryInfo entryInfo = Entry.GetEntryInfo(int.Parse(ids[0]), session);
                        entryInfo = GetReferencedEntry(entryInfo);
                        // Only an entry whose resolved type is Document passes; a null result or
                        // any other type fails with the message naming documents and shortcuts.
                        if (entryInfo is null || entryInfo.EntryType != EntryType.Document)
                        {
                            m_status.State = WAMExportState.FAILED;
                            string errMsg = StringTable.GetString("SELECTED_ENTRY_NEITHER_DOCUMENT_NOR_SHORTCUT_ERROR");
                            m_status.FailMsg = errMsg;
                            SaveState();
                            // FAILED and the message are already saved, but the throw still
                            // reaches the catch below, which sets them again from the standardized
                            // exception.
                            throw new DataException(errMsg);
                        }
                        // A null page list means every page; ExportAsImage reads null as all
                        // pages.
                        List<int> currentPages = pages == null ? null : pages[0];
                        DocumentInfo document = (DocumentInfo)entryInfo;
                        DocumentVersion documentVersion = null;
                        // A specific version is used only when exactly one version number was
                        // requested and the document is under version control; otherwise the
                        // current contents are exported.
                        if (VersionNumbers != null && VersionNumbers.Length == 1 && document.IsUnderVersionControl)
                        {
                            // First throws when no history item has the requested version number,
                            // which ends as FAILED through the catch; if the match is not a
                            // DocumentVersion, the cast yields null and the current contents are
                            // exported instead.
                            documentVersion = document.GetVersionHistory().Where(v => v.Version == VersionNumbers[0]).First() as DocumentVersion;
                        }
                        // ExportAsImage catches its own exceptions and records them in m_status,
                        // so its failures do not reach the catch below.
                        ExportAsImage(document, documentVersion, task, repo, tempDirPath, currentPages, watermark, tagWatermarks, suggestedFormat);
                    }
                }
                catch (Exception e)
                {
                    m_status.State = WAMExportState.FAILED;
                    //standardize the error message which will be displayed in the report on the client side
                    m_status.FailMsg = ErrorHandler.Standardize(e, WebAccessMobileConfig.Configurations.WAMLoggingOptions.LogLevel.Important).Message;
                    SaveState();
                }
            }
        }

        /// <summary>
        /// Export the document image as specified format
        /// </summary>
        /// <param name="theDoc">The document entry to export</param>
        /// <param name="version">The document version, if specified, to export</param>
        /// <param name="task">the worker task</param>
        /// <param name="repo">The WAM repository</param>
        /// <param name="tempDirPath">The temp dir that all exports go to</param>
        /// <param name="pages">The pages list that need to export</param>
        /// <param name="watermark">The watermark string to be put on the image</param>
        /// <param name="tagWatermarks">The list of tagWatermark ids to put on the image</param>
        /// <param name="suggestedFormat">The format we should export as.</param>
        protected void ExportAsImage(DocumentInfo theDoc, DocumentVersion version, WAMWorkerTask task, WAMRepository repo, string tempDirPath, List<int> pages, string watermark, List<int> tagWatermarks, string suggestedFormat)
        {
            try
            {
                // A null page list selects every page; this flag drives both the zip decision and
                // the page filter below.
                bool allPages = pages == null;
                Session session = theDoc.Session;
                IDocumentContents contents;
                // A version's contents take precedence over the document's current contents for
                // statistics, page infos and export.
                if (version != null) contents = version;
                else contents = theDoc;

                IDocumentStatistics docstats = contents.GetStatistics();
                int imagePageCount = docstats.ImagePageCount;
                int pageCount = docstats.PageCount;
                // An empty document fails right away. The DataException is caught by the
                // DataException handler at the end of this method, which standardizes its message
                // and saves it.
                if (pageCount == 0)
                {
                    m_status.State = WAMExportState.FAILED;
                    SaveState();
                    throw new DataException(string.Format("NO_IMAGES_TO_EXPORT_EXCEPTION"));
                }
                // This starts true only when more than one page has an image; GetIsMultipage then
                // adjusts it for the chosen format.
                bool isMultiPage = docstats.ImagePageCount > 1;

                // The format, annotation, redaction, TIFF, PDF and file-naming choices all come
                // from the user's cached settings, not from the request; the requested format is
                // never read in this method.
                WAMUserSettings settings = repo.SettingsCache.GetUserSettings(repo, true);
                WA_Document_Format format = settings.ExportImageFormat;
                bool includeRedacts = settings.ExportImageIncludeRedacts;
                bool includeAnnotations = settings.ExportImageIncludeAnnotations;
                bool multipageTiff = settings.ExportImageMultipageTiff;
                bool convertPdfAnnotations = settings.ExportImageConvertPdfAnnotations;
                string pagePrefix = settings.ExportImagePagePrefix;
                int pageLength = settings.ExportImagePageNumberLength;
                // TIFF G4 is exported at 1 bit per pixel and every other format passes 0; the
                // native single-page paths below treat 0 the same as 32.
                int bitsPerPixel = 0;
                if (format == WA_Document_Format.DOCUMENT_FORMAT_TIFFG4)
                    bitsPerPixel = 1;
                // These base-class counters are reset to a single file before each export.
                m_numFiles = 1;
                m_currentFileIndex = 0;
                // For example, a PNG export of a document with 3 image pages stays multipage and
                // becomes a zip, while a PDF, or a TIFF with the multipage TIFF setting on,
                // becomes one file.
                isMultiPage = GetIsMultipage(format, isMultiPage, multipageTiff);
                // This sets m_mimeType and m_extension from the settings format; the zip branch
                // later replaces the extension once all entry names are built.
                GetMimeType(format);
                
                int jpegQualityLevel = settings.JpegPdfCompressionQuality;
                bool lossless = settings.ExportImagePdfLossless;

                // A document whose pages carry no images can still be exported as PDF; any image
                // format fails here with a localized error.
                if (imagePageCount == 0 && format != WA_Document_Format.DOCUMENT_FORMAT_PDF)
                {
                    throw new Exception(StringTable.GetString("DOCUMENT_NO_IMAGE_ERROR"));
                }


                // The sanitized document name is reused as the zip file name and as the base of
                // every zip entry name.
                m_name = StringUtil.RemoveIllegalFileNameChar(theDoc.Name);

                m_status.State = WAMExportState.EXPORTING;

                SaveState();

                #region create file
                //export as zip file with individual image files 
                if (isMultiPage && ((allPages && pageCount > 1) || (pages.Count > 1)))
                {
                    string tempDirectoryPath = null;
                    bool entriesExported = false;
                    FileStream fs = null;
                    ZipOutputStream zos = null;

                    try
                    {
                        // A random subdirectory keeps concurrent exports of equally named
                        // documents from colliding; m_tempFilePath records the directory, while
                        // m_filePath points at the zip inside it.
                        tempDirectoryPath = Path.Combine(tempDirPath, "imagezip_" + Path.GetRandomFileName());
                        m_tempFilePath = tempDirectoryPath;

                        Directory.CreateDirectory(tempDirectoryPath);

                        m_filePath = Path.Combine(tempDirectoryPath, m_name + ".zip");
                        // The zip path is registered with TempFileManager before the file is
                        // created.
                        TempFileManager.AddPath(m_filePath);
                        fs = File.Create(m_filePath);
                        zos = new ZipOutputStream(fs);

                        // SharpZipLib levels run from 0 (store) to 9 (best); 5 trades speed for
                        // size in the middle of that range.
                        zos.SetLevel(5);

                        List<string> names = new List<string>();

                        // The highest requested page lets the page loop stop early. For pages
                        // [2,7,4] it is 7; for all pages it is the page count.
                        int highestPage = 0;

                        if (allPages)
                        {
                            highestPage = pageCount;
                        }
                        else
                        {
                            foreach (int page in pages)
                            {
                                if (page > highestPage)
                                {
                                    highestPage = page;
                                }
                            }
                        }


                        // This is the completion denominator: the full page count or the number of
                        // requested pages.
                        int total = allPages ? contents.GetStatistics().PageCount : pages.Count;
                        int count = 0;

                        List<TagInfo> tags;
                        // The resolved tags only decide whether tag watermark ids were passed in;
                        // an empty list means none were.
                        if (tagWatermarks is null)
                        {
                            tags = new List<TagInfo>();
                        }
                        else
                        {
                            tags = tagWatermarks.Select(tagId => Tag.GetInfo(tagId, session)).ToList();
                        }

                        // This counter is passed by reference to GetSanitizedZipName for every
                        // entry, so its value carries over from one page's name to the next.
                        int id = 0;
                        foreach (PageInfo page in contents.GetPageInfos(new PageSet(pages)))
                        {
                            // A return here still runs the finally block below, so a cancel before
                            // any page was written surfaces as the no-data exception, and the
                            // outer catch records that message.
                            if (IsCanceled())
                            {
                                m_status.State = WAMExportState.FAILED;
                                SaveState();
                                return;
                            }

                            // The worker task is signalled once per page info read, including
                            // pages that are skipped afterwards.
                            task.PingTask();

                            int currPage = page.PageNumber;

                            // Page infos past the highest requested page are not read at all.
                            if (currPage > highestPage)
                            {
                                break;
                            }

                            if (allPages || pages.Contains(currPage))
                            {
                                // A new exporter is built for each page so the watermarks added
                                // below are not stacked again on every later page.
                                DocumentExporter exporter = new DocumentExporter
                                {
                                    IncludeAnnotations = includeAnnotations,
                                    BlackoutRedactions = includeRedacts,
                                };
                                // PNG with a 1-bit depth switches to the two-colour PNG format,
                                // which GetMimeType maps to the same type and extension.
                                if(format == WA_Document_Format.DOCUMENT_FORMAT_PNG && bitsPerPixel == 1)
                                {
                                    format = WA_Document_Format.DOCUMENT_FORMAT_TWO_COLOR_PNG;
                                }
                                exporter.PageFormat = FormatConverter.Convert(format);
                                exporter.BitsPerPixel = bitsPerPixel;
                                if (!string.IsNullOrEmpty(watermark))
                                {
                                    // The group watermark's header and footer tokens are replaced
                                    // for this session before the watermark is added.
                                    WatermarkSpecification groupWatermark = WAMWatermarkSpecHelper.CreateGroupWatermark(watermark, session);
                                    groupWatermark.FooterText = WAMSystemTokenReplacer.ReplaceTokensInGroupWatermark(session, groupWatermark.FooterText);
                                    groupWatermark.HeaderText = WAMSystemTokenReplacer.ReplaceTokensInGroupWatermark(session, groupWatermark.HeaderText);
                                    exporter.Watermarks.Add(groupWatermark);
                                }
                                bool watermarksAdded = false;
                                TagWatermarkCollection watermarks = theDoc.GetTagWatermarks();
                                // The document's own tag watermarks are added only when the server
                                // lists the Watermark feature; watermarksAdded becomes true only
                                // if at least one is added.
                                if (watermarks != null && watermarks.Count > 0 && session.Repository.GetServer().Features.Contains("Watermark"))
                                {
                                    foreach (int tagId in watermarks.Select(wm => wm.TagId))
                                    {
                                        WatermarkSpecification tagWm = WAMWatermarkSpecHelper.CreateTagWatermark(tagId, session);
                                        exporter.Watermarks.Add(tagWm);
                                        watermarksAdded = true;
                                    }
                                }
                                bool usedAlternateWatermark = false;

                                // Test if we were given any tags to watermark with
                                if (string.IsNullOrEmpty(watermark))
                                {
                                    // The optional export watermark from settings is used only
                                    // when no group watermark text and no tag watermark ids were
                                    // passed in; the document's own tag watermarks do not affect
                                    // this check.
                                    if (tags is null || tags.Count == 0)
                                    {
                                        WatermarkSpecification altWatermark;
                                        if (GetOptionalExportWatermark(settings, session, out altWatermark))
                                        {
                                            exporter.Watermarks.Add(altWatermark);
                                            usedAlternateWatermark = true;
                                        }
                                    }
                                }

                                bool shouldWatermark = false;
                                // shouldWatermark is false here, so only a demo license adds the
                                // demo watermark; it counts as an alternate watermark and rules
                                // out the native path.
                                if (WAMWatermarkSpecHelper.HasDemoLicense(session) || shouldWatermark)
                                {
                                    WatermarkSpecification demoWatermark = WAMWatermarkSpecHelper.CreateDemoWatermark();
                                    exporter.Watermarks.Add(demoWatermark);
                                    usedAlternateWatermark = true;
                                }

                                // A page without image data gets no zip entry, but it still counts
                                // toward completion below.
                                if (page.ImageDataSize > 0)
                                {
                                    byte[] bytes = null;
                                    //We have a special image path if it' a single
                                    if (pages != null && pages.Count == 1 
                                        && !usedAlternateWatermark 
                                        && string.IsNullOrEmpty(watermark) 
                                        && !watermarksAdded)
                                    {
                                        // Only depths 32 and 0 can use the native exporter; a
                                        // 1-bit depth always goes through DocumentExporter.
                                        if((bitsPerPixel == 32 || bitsPerPixel == 0))
                                        {
                                            // Pages with annotations, and JPEG or TIFF-JPEG
                                            // output, go through DocumentExporter; everything else
                                            // uses the native exporter at the configured JPEG
                                            // quality.
                                            if(page.GetAnnotations().Count == 0
                                                && format != WA_Document_Format.DOCUMENT_FORMAT_JPEG
                                                && format != WA_Document_Format.DOCUMENT_FORMAT_TIFFJPEG)
                                            {
                                                using (var wamExporter = new WebAccessMobileImageExporter())
                                                {
                                                    wamExporter.SetOutputFormat(format);
                                                    wamExporter.SetLFPage(page);
                                                    bytes = wamExporter.Export(jpegQualityLevel);
                                                    if (wamExporter.IsChecksumInvalid)
                                                    {
                                                        // The native exporter reports a bad checksum through
                                                        // a flag, so the mismatch handler is called by hand
                                                        // with empty event arguments.
                                                        waExportRef_InvalidChecksum(this, new ChecksumMismatchEventArgs());
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // DocumentExporter raises checksum mismatches as an
                                                // event instead; the handler is attached before
                                                // ExportPage runs.
                                                exporter.ChecksumMismatched += new DocumentExporter.ChecksumMismatchEventHandler(docExportRef_InvalidChecksum);
                                                using(var memStream = new MemoryStream())
                                                {
                                                    exporter.ExportPage(contents, page.PageNumber, memStream);
                                                    bytes = memStream.ToArray();
                                                }
                                            }
                                        }
                                        else
                                        {
                                            exporter.ChecksumMismatched += new DocumentExporter.ChecksumMismatchEventHandler(docExportRef_InvalidChecksum);
                                            using (var memStream = new MemoryStream())
                                            {
                                                exporter.ExportPage(contents, page.PageNumber, memStream);
                                                bytes = memStream.ToArray();
                                            }
                                        }
                                    }
                                    else
                                    {
                                        exporter.ChecksumMismatched += new DocumentExporter.ChecksumMismatchEventHandler(docExportRef_InvalidChecksum);
                                        using (var memStream = new MemoryStream())
                                        {
                                            exporter.ExportPage(contents, page.PageNumber, memStream);
                                            bytes = memStream.ToArray();
                                        }
                                    }

                                    // Page numbers are left-padded with spaces, not zeros, up to
                                    // the configured length. For example, length 3 and page 12
                                    // give " 12"; when a number is already as long as the setting,
                                    // it is left unchanged.
                                    string pageNum = page.PageNumber.ToString();
                                    if (pageLength - pageNum.Length > 0)
                                    {
                                        pageNum = pageNum.PadLeft(pageLength, ' ');
                                    }

                                    // With a version requested, the name comes from the localized
                                    // name-and-revision format, using the first version number.
                                    string name = VersionNumbers == null ? m_name : string.Format(StringTable.GetString("DOC_NAME_AND_REV_FORMATTER"), m_name, VersionNumbers[0]);
                                    // For example, document "Invoice", prefix "_p", length 3, page
                                    // 12 and extension png give "Invoice_p 12.png".
                                    name = name + pagePrefix + pageNum + "." + m_extension;
                                    // The name is sanitized for zip use and adjusted with the
                                    // shared counter.
                                    name = StringUtil.GetSanitizedZipName(name, ref id);
                                    ZipEntry theEntry = new ZipEntry(name);
                                    theEntry.DateTime = DateTime.Now;

                                    // Each entry is opened and its whole byte array is written
                                    // before the next page is processed; entriesExported records
                                    // that at least one page produced data.
                                    zos.PutNextEntry(theEntry);
                                    zos.Write(bytes, 0, bytes.Length);
                                    entriesExported = true;
                                }
                                // update status
                                count++;
                                // Integer arithmetic: with a total of 4 pages, the value after 3
                                // pages is 300 / 4 = 75.
                                m_status.Completion = 100 * count / total;
                                SaveState();
                            }
                        }

                        // The extension changes only after every entry name has been built with
                        // the image extension; this value carries a leading dot, unlike the values
                        // GetMimeType sets.
                        m_extension = ".zip";
                        // Finish writes the zip's central directory; without it the archive cannot
                        // be read.
                        zos.Finish();
                        zos.Close();
                        fs.Close();

                        SaveState();
                    }
                    finally
                    {
                        // The nested finally closes the file stream even if closing the zip stream
                        // throws.
                        try
                        {
                            zos?.Close();
                        }
                        finally
                        {
                            fs?.Close();
                        }

                        // An exception thrown here replaces any exception already propagating from
                        // the try block; the outer catch records it.
                        if (!entriesExported)
                        {
                            // If not entries were added, we have nothing exported because all the pages failed to export
                            throw new Exception(StringTable.GetString("PAGES_EXPORT_IMAGE_NO_DATA"));
                        }
                    }
                }
                else
                {
                    // The single-file output sits directly in the temp directory under a random
                    // name with no extension; the extension stays in m_extension.
                    m_filePath = Path.Combine(tempDirPath, "image_" + Path.GetRandomFileName());
                    TempFileManager.AddPath(m_filePath);

                    // For on-the-fly stitching, out output Stream just gets the last byte(s) of data we write to it.
                    // For exporting to a file, it is normal to receive PageExported events and accumulate the data, but for this case
                    // We need to dump the data to the target file as soon as possible, so that if the target PNG/JPEG/MultiTiff is not
                    // too large, we can produce 16 terabyte/2^64 file sizes, if necessary. 
                    FileStream fs = File.Create(m_filePath);

                    try
                    {
                        // Calculate user settings only if needed
                        //Export PDF as TIFF
                        if (format == WA_Document_Format.DOCUMENT_FORMAT_PDF)
                        {
                            PdfExportOptions options = PdfExportOptions.None;
                            DocumentExporter exporter = new DocumentExporter();
                            // Lossless output forces quality 100; otherwise the configured JPEG
                            // quality is used.
                            exporter.CompressionQuality = lossless ? 100 : jpegQualityLevel;

                            //include only non-redact annotations
                            exporter.BlackoutRedactions = includeRedacts;

                            exporter.IncludeAnnotations = includeAnnotations;


                            // Conversion to PDF annotations is always requested; the legacy option
                            // below is added on top of it when native conversion is turned off in
                            // settings.
                            options |= PdfExportOptions.ConvertLfaxAnnotationsToPdfAnnotations;
                            if (!convertPdfAnnotations)
                            {
                                // ExportLegacyPdfAnns option means we want to write the annotations into the PDF document
                                // in Obnevio-specific format, so the exported PDF becomes one way roundtrippable
                                // with the Obnevio system. The means that when you import this PDF back to an LF
                                // document, the annotations in this PDF are still editable. However, without this option,
                                // it means that we want to write the annotations using native PDF annotation elements.
                                // Those native PDF annotations will be preserved when you reimport to Obnevio, but they
                                // not longer be editable.
                                options |= PdfExportOptions.ExportLegacyPdfAnns;
                            }

                            // Excluding annotations builds an explicit exclusion list. For
                            // example, with annotations off and redactions on, every type except
                            // Redaction is excluded, so redactions still reach the PDF.
                            if (!includeAnnotations)
                            {
                                List<AnnotationType> annTypesToExclude = new List<AnnotationType>();
                                foreach (AnnotationType ann in Util.AnnotationUtil.AnnTypeOrder)
                                {
                                    if (ann != AnnotationType.Redaction || !includeRedacts)
                                    {
                                        annTypesToExclude.Add(ann);
                                    }
                                }

                                // The exporter takes an array, so the list is copied into one of
                                // equal length.
                                AnnotationType[] annTypesToExcludeArray = new AnnotationType[annTypesToExclude.Count];
                                annTypesToExclude.CopyTo(annTypesToExcludeArray);
                                exporter.ExcludedAnnotationTypes = annTypesToExcludeArray;
                            }                            

                            exporter.BitsPerPixel = bitsPerPixel;

                            // PDF/A-1b is added only when the settings request it.
                            if(settings.ExportImagePdfA)
                            {
                                options |= PdfExportOptions.PdfA1b;
                            }

                            if (!string.IsNullOrEmpty(watermark))
                            {
                                WatermarkSpecification groupWatermark = WAMWatermarkSpecHelper.CreateGroupWatermark(watermark, session);
                                groupWatermark.FooterText = WAMSystemTokenReplacer.ReplaceTokensInGroupWatermark(session, groupWatermark.FooterText);
                                groupWatermark.HeaderText = WAMSystemTokenReplacer.ReplaceTokensInGroupWatermark(session, groupWatermark.HeaderText);
                                exporter.Watermarks.Add(groupWatermark);
                            }
                            bool watermarksAdded = false;
                            TagWatermarkCollection watermarks = theDoc.GetTagWatermarks();
                            if (watermarks != null && watermarks.Count > 0 && session.Repository.GetServer().Features.Contains("Watermark"))
                            {
                                foreach (int tagId in watermarks.Select(wm => wm.TagId))
                                {
                                    WatermarkSpecification tagWatermark = WAMWatermarkSpecHelper.CreateTagWatermark(tagId, session);
                                    exporter.Watermarks.Add(tagWatermark);
                                    watermarksAdded = true;
                                }
                            }
                            // In the PDF branch the optional watermark is skipped when the
                            // document itself supplied tag watermarks, rather than when tag ids
                            // were passed in as in the image branches.
                            if (string.IsNullOrEmpty(watermark) && !watermarksAdded)
                            {
                                WatermarkSpecification altWatermark;
                                if (GetOptionalExportWatermark(settings, session, out altWatermark))
                                {
                                    exporter.Watermarks.Add(altWatermark);
                                }
                            }
                            


                            bool shouldWatermark = false;
                            if (WAMWatermarkSpecHelper.HasDemoLicense(session) || shouldWatermark)
                            {
                                WatermarkSpecification demoWatermark = WAMWatermarkSpecHelper.CreateDemoWatermark();
                                exporter.Watermarks.Add(demoWatermark);
                            }

                            // The page list is capped at PageLimit. For example, with a limit of
                            // 100 and a 250-page document, null pages become 1 through 100, and a
                            // 150-page request keeps its first 100 entries. The resulting list is
                            // also what the audit event receives at the end.
                            if (pages == null)
                            {
                                int maxPagesAllowed = Math.Min(PageLimit, docstats.PageCount);

                                pages = new List<int>();
                                for (int i = 1; i <= maxPagesAllowed; i++)
                                {
                                    pages.Add(i);
                                }
                            }
                            else if (pages.Count > PageLimit)
                            {   // Removes all pages after the max pages allowed (last index of pagelist is PageLimit - 1)
                                // This removes the range from the list object the caller passed
                                // in, not from a copy.
                                pages.RemoveRange(PageLimit, pages.Count - PageLimit);
                            }

                            try
                            {
                                // During ExportPdf, page-exported and checksum-mismatch events go
                                // to this entry's handlers.
                                exporter.PageExported += docExportRef_PageExported;
                                exporter.ChecksumMismatched += new DocumentExporter.ChecksumMismatchEventHandler(pdfExporter_ChecksumMismatch);
                                // The compression engine is attached only on a 64-bit operating
                                // system with PDFCOMPRESSION enabled in configuration.
                                if (Environment.Is64BitOperatingSystem && Configuration.Instance.GetConfiguration().PDFCOMPRESSION)
                                {
                                    PdfCompressionEngine engine = new PdfCompressionEngine();
                                    exporter.SetImageDecompositionHelper(engine);
                                }
                                
                                // The PDF is written straight into the file stream opened above.
                                exporter.ExportPdf(contents, new PageSet(pages), options, fs);

                                fs.Close();
                            }
                            catch (System.Exception pdfExportException)
                            {
                                // Every PDF export error is logged as critical before it is mapped
                                // or rethrown.
                                AppServerLogger.LogException(pdfExportException, WebAccessMobileConfig.Configurations.WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Entry, "ExportAsImage/ExportPdf");
                                // Synergy's error message if document has no pages is "The document has no pages.", but they may change it without telling us, so catching and checking
                                // with case-insensitivity prevents hardcoding.
                                if ("The document has no pages.".Equals(pdfExportException.Message, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // Only the no-pages message is turned into the localized
                                    // no-image error; any other exception goes back unchanged to
                                    // the catch around this branch.
                                    throw new Exception(StringTable.GetString("DOCUMENT_NO_IMAGE_ERROR"));
                                }
                                else
                                {
                                    throw pdfExportException;
                                }
                            }
                        }
                        else
                        {
                            RepositoryOptions repositoryOptions = repo.RepositoryOptions;

                            // Every image format other than PDF goes through this exporter, which
                            // writes to the single output file.
                            DocumentExporter exporter = new DocumentExporter();
                            exporter.IncludeAnnotations = includeAnnotations;
                            exporter.BlackoutRedactions = includeRedacts;
                            exporter.PageFormat = FormatConverter.Convert(format);
                            exporter.BitsPerPixel = bitsPerPixel;


                            if (!string.IsNullOrEmpty(watermark))
                            {
                                WatermarkSpecification groupWatermark = WAMWatermarkSpecHelper.CreateGroupWatermark(watermark, session);
                                groupWatermark.FooterText = WAMSystemTokenReplacer.ReplaceTokensInGroupWatermark(session, groupWatermark.FooterText);
                                groupWatermark.HeaderText = WAMSystemTokenReplacer.ReplaceTokensInGroupWatermark(session, groupWatermark.HeaderText);
                                exporter.Watermarks.Add(groupWatermark);
                            }
                            bool watermarksAdded = false;
                            TagWatermarkCollection watermarks = theDoc.GetTagWatermarks();
                            if (watermarks != null && watermarks.Count > 0 && session.Repository.GetServer().Features.Contains("Watermark"))
                            {
                                foreach (int tagId in watermarks.Select(wm => wm.TagId))
                                {
                                    WatermarkSpecification tagWatermark = WAMWatermarkSpecHelper.CreateTagWatermark(tagId, session);
                                    exporter.Watermarks.Add(tagWatermark);
                                    watermarksAdded = true;
                                }
                            }

                            bool usedAlternateWatermark = false;
                            
                            // Test if we were given any tags to watermark with
                            if (string.IsNullOrEmpty(watermark))
                            {
                                // As in the zip branch, the optional watermark depends on the
                                // passed tag ids and on the group watermark text.
                                if (tagWatermarks is null || tagWatermarks.Count == 0)
                                {
                                    WatermarkSpecification altWatermark;
                                    if (GetOptionalExportWatermark(settings, session, out altWatermark))
                                    {
                                        usedAlternateWatermark = true;
                                        exporter.Watermarks.Add(altWatermark);
                                    }
                                }
                            }


                            bool shouldWatermark = false;
                            // A demo license adds the demo watermark and also marks an alternate
                            // watermark, which rules out the native path below.
                            if (WAMWatermarkSpecHelper.HasDemoLicense(session) || shouldWatermark)
                            {
                                WatermarkSpecification demoWatermark = WAMWatermarkSpecHelper.CreateDemoWatermark();
                                exporter.Watermarks.Add(demoWatermark);
                                usedAlternateWatermark = true;
                            }

                            //Determine if we need to use the native getImageData path
                            PageInfo pageToTestNativeApi = null;
                            if (pages != null)
                            {
                                foreach(int pageNumber in pages)
                                {
                                    // The contents are cast to whichever type was chosen at the
                                    // start, so the page info comes from the right version.
                                    if(version != null)
                                    {
                                        pageToTestNativeApi = (contents as DocumentVersion).GetPageInfo(pageNumber);
                                    }
                                    else
                                    {
                                        pageToTestNativeApi = (contents as DocumentInfo).GetPageInfo(pageNumber);
                                    }

                                    if(pageToTestNativeApi.HasImage && pageToTestNativeApi.ImageDataSize > 0)
                                    {
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                if (version != null)
                                {
                                    pageToTestNativeApi = (contents as DocumentVersion).GetPageInfo(1);
                                }
                                else
                                {
                                    pageToTestNativeApi = (contents as DocumentInfo).GetPageInfo(1);
                                }
                            }
                            // The same single-page, no-watermark test as in the zip branch; when
                            // it holds, the test page is the one requested page.
                            if (pages != null && pages.Count == 1
                                        && !usedAlternateWatermark
                                        && string.IsNullOrEmpty(watermark)
                                        && !watermarksAdded)
                            {
                                if ((bitsPerPixel == 32 || bitsPerPixel == 0))
                                {
                                    // The native exporter's bytes go to the file in a single
                                    // write, instead of arriving through PageExported events.
                                    if (pageToTestNativeApi.GetAnnotations().Count == 0
                                        && format != WA_Document_Format.DOCUMENT_FORMAT_JPEG
                                        && format != WA_Document_Format.DOCUMENT_FORMAT_TIFFJPEG)
                                    {
                                        using (var wamExporter = new WebAccessMobileImageExporter())
                                        {
                                            wamExporter.SetOutputFormat(format);
                                            wamExporter.SetLFPage(pageToTestNativeApi);
                                            byte[] bytes = wamExporter.Export(jpegQualityLevel);
                                            fs.Write(bytes, 0, bytes.Length);
                                            if (wamExporter.IsChecksumInvalid)
                                            {
                                                waExportRef_InvalidChecksum(this, new ChecksumMismatchEventArgs());
                                            }
                                        }
                                    }
                                    else
                                    {
                                        exporter.PageExported += docExportRef_PageExported;
                                        exporter.ChecksumMismatched += new DocumentExporter.ChecksumMismatchEventHandler(docExportRef_InvalidChecksum);
                                        // A null page list would cover page 1 through the page
                                        // count; a given list is used as is.
                                        exporter.ExportPages (contents, pages == null? new PageSet(new PageRange(1, docstats.PageCount)) : new PageSet(pages), fs);
                                    }
                                }
                                else
                                {
                                    //JBIG2 currently unsupported alone on native route
                                    exporter.PageExported += docExportRef_PageExported;
                                    exporter.ChecksumMismatched += new DocumentExporter.ChecksumMismatchEventHandler(docExportRef_InvalidChecksum);
                                    exporter.ExportPages(contents, pages == null ? new PageSet(new PageRange(1, docstats.PageCount)) : new PageSet(pages), fs);
                                }
                            }
                            else
                            {
                                // Multi-page requests and any request with a watermark export
                                // through DocumentExporter, with its events routed to this entry's
                                // handlers.
                                exporter.PageExported += docExportRef_PageExported;
                                exporter.ChecksumMismatched += new DocumentExporter.ChecksumMismatchEventHandler(docExportRef_InvalidChecksum);
                                exporter.ExportPages(contents, pages == null ? new PageSet(new PageRange(1, docstats.PageCount)) : new PageSet(pages), fs);
                            }
                        }

                        // The stream is closed here on success; the catch below closes it on
                        // failure before rethrowing.
                        fs.Close();
                    }
                    catch (Exception e)
                    {
                        // Failures from both the PDF and the image branch are logged under the
                        // same label, then rethrown to the outer catches of this method.
                        AppServerLogger.LogException(e, WebAccessMobileConfig.Configurations.WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Entry, "ExportAsImage/ExportPdf");
                        if (fs != null)
                        {
                            fs.Close();
                        }
                        throw;
                    }
                }

                #endregion

                // EXPORTED is saved only after either output file has been fully written and
                // closed.
                m_status.State = WAMExportState.EXPORTED;
                SaveState();

                // An audit event is written only when the session's success audit mask includes
                // export or print events. It receives the possibly trimmed page list and the
                // watermark text.
                if (session.SuccessAuditMask.HasFlag(AuditClasses.ExportOrPrintEvent))
                {
                    CreateExportAuditEvent(theDoc, version, pages, watermark);
                }
            }
            catch (System.Threading.ThreadAbortException)
            {
                // Suppress exception.
            }
            catch (DataException de)
            {
                // DataExceptions, such as the no-pages error above, are standardized the same way
                // as other exceptions.
                m_status.State = WAMExportState.FAILED;
                m_status.FailMsg = ErrorHandler.Standardize(de, WebAccessMobileConfig.Configurations.WAMLoggingOptions.LogLevel.Important).Message;
                SaveState();
            }
            catch (Exception e)
            {
                m_status.State = WAMExportState.FAILED;
                //standardize the error message which will be displayed in the report on the client side
                m_status.FailMsg = ErrorHandler.Standardize(e, WebAccessMobileConfig.Configurations.WAMLoggingOptions.LogLevel.Important).Message;
                SaveState();
            }
        }

        /// <summary>
        /// Get the mime type for the exported image format
        /// </summary>
        /// <param name="format">What the output format will be</param>
        protected void GetMimeType(WA_Document_Format format)
        {
            // Any format without a case keeps the generic binary type and a null extension.
            m_mimeType = "application/octet-stream";
            m_extension = null;
            switch (format)
            {
                case WA_Document_Format.DOCUMENT_FORMAT_PDF:
                    // Extensions are set without a leading dot; the zip branch later replaces the
                    // extension with ".zip".
                    m_mimeType = "application/pdf";
                    m_extension = "pdf";
                    break;
                case WA_Document_Format.DOCUMENT_FORMAT_TIFF:
                case WA_Document_Format.DOCUMENT_FORMAT_TIFFG4:
                case WA_Document_Format.DOCUMENT_FORMAT_TIFFLZW:
                case WA_Document_Format.DOCUMENT_FORMAT_TIFFJPEG:
                    // All four TIFF encodings share one MIME type and extension.
                    m_mimeType = "image/tiff";
                    m_extension = "tif";
                    break;
                case WA_Document_Format.DOCUMENT_FORMAT_BMP:
                    m_mimeType = "image/bmp";
                    m_extension = "bmp";
                    break;
                case WA_Document_Format.DOCUMENT_FORMAT_PNG:
                // Plain and two-colour PNG share one MIME type and extension.
                case WA_Document_Format.DOCUMENT_FORMAT_TWO_COLOR_PNG:
                    m_mimeType = "image/png";
                    m_extension = "png";
                    break;
                case WA_Document_Format.DOCUMENT_FORMAT_JPEG:
                    m_mimeType = "image/jpeg";
                    m_extension = "jpg";
                    break;
            }
        }

        /// <summary>
        /// Determine if a format is mulitpage capable
        /// </summary>
        /// <param name="format">What the output format will be</param>
        /// <param name="multiplePages">If the request was for multiple pages</param>
        /// <param name="multipageTiff">If the user is requesting a multipage tiff</param>
        protected bool GetIsMultipage(WA_Document_Format format, bool multiplePages, bool multipageTiff)
        {
            // True means each page becomes its own file inside a zip. A request that does not
            // involve multiple pages stays single-file for every format.
            bool isMultiPage = multiplePages;
            if (isMultiPage)
            {
                switch (format)
                {
                    // PDF holds every page in one file, so it never needs a zip.
                    case WA_Document_Format.DOCUMENT_FORMAT_PDF:
                        // A PDF is never multipage
                        isMultiPage = false;
                        break;
                    case WA_Document_Format.DOCUMENT_FORMAT_TIFF:
                    case WA_Document_Format.DOCUMENT_FORMAT_TIFFG4:
                    case WA_Document_Format.DOCUMENT_FORMAT_TIFFLZW:
                    case WA_Document_Format.DOCUMENT_FORMAT_TIFFJPEG:
                        // TIFFs are only multipage if the user setting to save them as such is set
                        isMultiPage = !multipageTiff;
                        break;
                    default:
                        // BMP, PNG, JPEG are all multipage
                        isMultiPage = true;
                        break;
                }
            }

            return isMultiPage;
        }
    }
}
