using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Services;
using System.Globalization;
using Obnevio.RepositoryAccess;
using Microsoft.Web.Services3.Messaging;
using System.Linq;
using Obnevio.Imaging;
using Obnevio.DocumentServices;
using Obnevio.WebAccessMobileCommon;
using Newtonsoft.Json;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileImaging;
using Prometheus.NetFramework.AspNet;

namespace Obnevio.WebAccessMobile.App_Services
{
    public partial class OfficeIntegrationService : WebService
    {
        #region Document Version
        /// <summary>
        /// Container of document version
        /// </summary>
        public partial class OPDocumentVersion
        {
            private int versionNumber = -1;
            private string creator = String.Empty;
            private string comment = String.Empty;

            private string[] labels = new string[0];
            private string[] signatures = new string[0];

            private string extension = String.Empty;

            private string creatorSid = String.Empty;

            private System.DateTime creationDate = System.DateTime.MinValue;

            /// <summary>
            /// Create the version history 
            /// </summary>
            /// <param name="doc">Document object</param>
            /// <returns></returns>
            public static OPVersionHistory CreateVersionHistory(DocumentInfo doc)
            {
                VersionHistory history1 = doc.GetVersionHistory();
                var versionHistory = new List<OfficeIntegrationService.OPDocumentVersion>(history1.Count);

                // Sort versions from least to greatest
                List<DocumentVersion> lfVersions = new List<DocumentVersion>(history1.Cast<DocumentVersion>().ToList());
                lfVersions.Sort(CompareVersion);

                // Iterating from the end gives a history list ordered newest first.
                for (int i = lfVersions.Count - 1; i >= 0; i--)
                {
                    DocumentVersion version = lfVersions[i];
                    // Expunged versions are left out of the result entirely. They only affect
                    // which earlier version a survivor is compared against.
                    if (!version.IsExpunged)
                    {
                        // Find the nearest unexpunged version
                        int j = i - 1;
                        // A value of 0 means no earlier unexpunged version exists. That is also
                        // the case for the first version, where 0 equals Version - 1 when the
                        // version is 1.
                        int closestVersion = 0;
                        for (; j >= 0; j--)
                        {
                            DocumentVersion checkVersion = lfVersions[j];
                            if (!checkVersion.IsExpunged)
                            {
                                closestVersion = checkVersion.Version;
                                break;
                            }
                        }

                        // A gap means expunged versions sit in between. For example, if version 5
                        // has nearest survivor 2, the change report is rebuilt against version 2
                        // instead of using the version's own report.
                        if (version.Version - 1 != closestVersion)
                        {
                            // Record content differences
                            OPDocumentVersion opDocVersion = Create(version);
                            DocumentDifferenceReport report = null;
                            // When no earlier survivor exists but there is a gap (for example,
                            // only version 3 survives), no difference query is made and a null
                            // report is passed on.
                            if (closestVersion > 0)
                                report = doc.GetVersionDifferences(version.Version, closestVersion);

                            // This replaces the ChangeStat that Create already filled from the
                            // version's own change report.
                            opDocVersion.ChangeStat = OPDocumentVersionDifferences.Create(report);
                            versionHistory.Add(opDocVersion);
                        }
                        else
                        {
                            // don't query for content changes between one-step versions.
                            versionHistory.Add(Create(version));
                        } // if (version.Version - 1 != closestVersion)
                    }// if (!version.IsExpunged) 
                }// for (int i = lfVersions.Count - 1; i >= 0; i--)
                // LatestVersionNumber comes from the document itself, not from the list, so it can
                // differ from the highest entry shown when versions are expunged.
                var historytoreturn = new OPVersionHistory() { Versions = versionHistory.ToArray(), LatestVersionNumber = doc.CurrentVersion };
                return historytoreturn;
            }

            /// <summary>
            /// Create Document version from RS object
            /// </summary>
            /// <param name="lfVersion">Version Info</param>
            /// <returns></returns>
            public static OPDocumentVersion Create(DocumentVersion lfVersion)
            {
                #region Create OPDocumentVersion

                List<string> labelList = new List<string>();
                foreach (string label in lfVersion.Labels)
                    labelList.Add(label);
#pragma warning disable CS6042 // Use either synchronous or asynchronous method, not both.
                List<string> sigList = new List<string>();
                // Only each signature's comment text is kept, not its id or signer.
                foreach (DocumentSignatureInfo signature in lfVersion.GetSignatures())
                    sigList.Add(signature.Comments);
#pragma warning restore CS6042 // Use either synchronous or asynchronous method, not both.
                return new OPDocumentVersion()
                {
                    Comment = lfVersion.Comment,
                    Label = labelList.ToArray(),
                    CreationDateTime = lfVersion.CreateDate,
                    Creator = lfVersion.Creator,
                    ChangeStat = OPDocumentVersionDifferences.Create(lfVersion.ChangeReport),
                    Signatures = sigList.ToArray(),
                    VersionNumber = lfVersion.Version,
                    Extension = lfVersion.Extension,
                    CreatorSID = lfVersion.CreatorSid.ToString()
                };
                #endregion
            }
        }

        public class OPVersionDetails
        {
            private string comment = string.Empty;
            private string[] addedLabels = new string[0];
            private string[] deletedLabels = new string[0];
            private bool saveComment = false;

            /// <summary>
            /// Version comments.
            /// </summary>
            public string Comment
            {
                get { return comment; }
                set { comment = value; }
            }

            /// <summary>
            /// Version labels.
            /// </summary>
            public string[] AddedLabels
            {
                get { return addedLabels; }
                set { addedLabels = value; }
            }

            /// <summary>
            /// Version deleted labels.
            /// </summary>
            public string[] DeletedLabels
            {
                get { return deletedLabels; }
                set { deletedLabels = value; }
            }

            /// <summary>
            /// Boolean denoting whether or not the new version comment should be committed at Check in.
            /// </summary>
            public bool SaveComment
            {
                get { return saveComment; }
                set { saveComment = value; }
            }
        }

        /// <summary>
        /// Contains collection of Document version
        /// </summary>
        public sealed class OPVersionHistory
        {
            private OfficeIntegrationService.OPDocumentVersion[] versions;
            private int latestVersion;

            /// <summary>
            /// Document Versions
            /// </summary>
            public OfficeIntegrationService.OPDocumentVersion[] Versions
            {
                get { return versions; }
                set { versions = value; }
            }
            /// <summary>
            /// The last version
            /// </summary>
            public int LatestVersionNumber
            {
                get { return latestVersion; }
                set { latestVersion = value; }
            }
        }
        #endregion Document Version
        #region OPDocImportData

        /// <summary>
        /// A rectangle location of a word
        /// </summary>
        private struct WordRectangle
        {
            private int x;
            private int y;
            private int width;
            private int height;

            public int X
            {
                get { return x; }
                set { x = value; }
            }
            public int Y
            {
                get { return y; }
                set { y = value; }
            }
            public int Width
            {
                get { return width; }
                set { width = value; }
            }
            public int Height
            {
                get { return height; }
                set { height = value; }
            }
            public int Left
            {
                get { return x; }
            }
            public int Right
            {
                get { return x + width; }
            }
            public int Top
            {
                get { return y; }
            }
            public int Bottom
            {
                get { return y + height; }
            }

            public WordRectangle(int x, int y, int width, int height)
            {
                this.x = x;
                this.y = y;
                this.width = width;
                this.height = height;
            }

            public static bool operator ==(WordRectangle a, WordRectangle b)
            {
                return a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;
            }

            public static bool operator !=(WordRectangle a, WordRectangle b)
            {
                // This must stay the exact negation of the == operator above.
                return a.x != b.x || a.y != b.y || a.width != b.width || a.height != b.height;
            }

            public override bool Equals(object obj)
            {
                // A boxed rectangle of another type, or null, returns false instead of throwing.
                if (!(obj is WordRectangle))
                    return false;
                return this == (WordRectangle)obj;
            }

            public override int GetHashCode()
            {
                // The fields are combined by shifting and XOR. Equal rectangles always hash
                // equally, but distinct ones can collide (for example, x=16,y=0 and x=0,y=1), so
                // equality still relies on Equals.
                return x ^ (y << 4) ^ (width << 8) ^ (height << 12);
            }

            public override string ToString()
            {
                // This prints edges (left, top, right, bottom), not (x, y, width, height). A
                // rectangle at 10,20 with size 5x5 prints "(10, 20, 15, 25)".
                return string.Format(CultureInfo.InvariantCulture,
                                     "({0}, {1}, {2}, {3})", Left, Top, Right, Bottom);
            }
        }

        /// <summary>
        /// This reader reads rectangles as four 16-bit integers in the order: X, Y, Width, Height
        /// </summary>
        private class WordLocationsReader
        {
            private int pos;
            private WordRectangle[] locations;

            public bool EndOfStream
            {
                get { return pos == locations.Length; }
            }

            public WordLocationsReader(System.IO.Stream dataStream)
            {
                LoadFromStream(dataStream);
            }

            private void LoadFromStream(System.IO.Stream input)
            {
                // Each entry is 8 bytes (four UInt16 values), so a trailing partial entry of 1 to
                // 7 bytes is never read. A 20-byte stream gives 2 rectangles.
                locations = new WordRectangle[input.Length / 8];  // Four 2-byte integers per entry

                // Disposing the BinaryReader also closes the input stream, so the caller cannot
                // use it after this constructor returns.
                using (BinaryReader reader = new BinaryReader(input))
                {
                    for (int i = 0; i < locations.Length; i++)
                    {
                        // Values are read as unsigned 16-bit, so every coordinate and size lands
                        // in 0..65535 and is never negative at load time.
                        locations[i].X = reader.ReadUInt16();
                        locations[i].Y = reader.ReadUInt16();
                        locations[i].Width = reader.ReadUInt16();
                        locations[i].Height = reader.ReadUInt16();
                    }
                }

                // Pre-8.6.2 hack to prevent the text extractor from returning duplicate locations.
                // Check to see if we have any words with the exact same location. If we do, then we will redraw
                // their locations in an invisible region. This should avoid problems with nascent Word software.
                for (int first = 0; first < locations.Length; first++)
                {
                    for (int second = first + 1; second < locations.Length; second++)
                    {
                        // The comparison uses the current values, so a rectangle already shifted
                        // by an earlier pair no longer matches its original twins.
                        if (locations[first] == locations[second])
                        {
                            int firstWidth = locations[first].Width;
                            int secondWidth = locations[second].Width;
                            // The two rectangles are equal, so Right - Left is simply Width and
                            // the move is half the width. With width 10 the move is 5: the first
                            // becomes width 5 at X, and the second becomes width 5 at X+5.
                            int amountToMove = (locations[first].Right - locations[second].Left) / 2;
                            // The width is reduced only when it would stay non-negative. With the
                            // halving above this always holds, because Width - Width/2 >= 0.
                            if (firstWidth - amountToMove >= 0)
                            {
                                firstWidth -= amountToMove;
                            }

                            if (secondWidth - amountToMove >= 0)
                            {
                                secondWidth -= amountToMove;
                            }

                            locations[first].Width = firstWidth;
                            // The second rectangle is shifted right even when its width was not
                            // reduced, so the two halves sit side by side instead of overlapping.
                            locations[second].X += amountToMove;
                            locations[second].Width = secondWidth;
                        }
                    }
                }
            }

            /// <summary>
            /// Rectangles come back in stream order, and each call advances by one entry.
            /// </summary>
            public WordRectangle Read()
            {
                // Reading past the last rectangle throws EndOfStreamException rather than
                // returning a default rectangle.
                if (EndOfStream)
                {
                    throw new EndOfStreamException();
                }
                return locations[pos++];
            }
        }

        /// <summary>
        /// Container for Imported Data
        /// </summary>
        public class OPDocImportData
        {
            private bool hasMoreData;
            private int dataLength;
            private int fileType;

            private string docToken = string.Empty;
            private byte[] data = new byte[0];

            /// <summary>
            /// Token that references server-side Temporary Document
            /// </summary>
            public string DocToken
            {
                get { return docToken; }
                set { docToken = value; }
            }
            /// <summary>
            /// Data Length
            /// </summary>
            public int DataLength
            {
                get { return dataLength; }
                set { dataLength = value; }
            }
            /// <summary>
            /// Array of bytes
            /// </summary>
            public byte[] Data
            {
                get { return data; }
                set { data = value; }
            }
            /// <summary>
            /// Flag if there is more data
            /// </summary>
            public bool HasMoreData
            {
                get { return hasMoreData; }
                set { hasMoreData = value; }
            }
            /// <summary>
            /// see <see cref="OPFileType"/>
            /// </summary>
            public int FileType
            {
                get { return fileType; }
                set { fileType = value; }
            }
        }
        /// <summary>
        /// Import Doc Result
        /// </summary>
        public class OPDocImportResult : OPResult
        {
            private bool isImage = false;
            private string docToken = string.Empty;

            /// <summary>
            /// Default Constructor
            /// </summary>
            public OPDocImportResult() { }

            /// <summary>
            ///  Constructor with Exception
            /// </summary>
            /// <param name="ex">Exception object</param>
            public OPDocImportResult(Exception ex) : base(ex) { }

            /// <summary>
            /// Reference to the server-side Temporary Document
            /// </summary>
            public string DocToken
            {
                get { return docToken; }
                set { docToken = value; }
            }
            /// <summary>
            /// If the document imported is an image or not
            /// </summary>
            public bool IsImage
            {
                get { return isImage; }
                set { isImage = value; }
            }
        }

        /// <summary>
        /// Container for OCR Document Data
        /// </summary>
        public class OPOCRedDocImportData
        {
            private bool hasMoreTxt;
            private bool hasMoreLoc;
            private int txtLength;
            private int locLength;

            private string txtToken = string.Empty;
            private string locToken = string.Empty;
            private byte[] txtData = new byte[0];
            private byte[] locData = new byte[0];

            /// <summary>
            /// Content Token that reference Server side Temporary Content
            /// </summary>
            public string TextToken
            {
                get { return txtToken; }
                set { txtToken = value; }
            }
            /// <summary>
            /// Location Token that reference Server side Temporary Location
            /// </summary>
            public string LocationToken
            {
                get { return locToken; }
                set { locToken = value; }
            }
            /// <summary>
            /// Flag if there are more content
            /// </summary>
            public bool HasMoreText
            {
                get { return hasMoreTxt; }
                set { hasMoreTxt = value; }
            }
            /// <summary>
            /// Flag if there are more locations
            /// </summary>
            public bool HasMoreLocation
            {
                get { return hasMoreLoc; }
                set { hasMoreLoc = value; }
            }
            /// <summary>
            /// Text Data
            /// </summary>
            public byte[] TextData
            {
                get { return txtData; }
                set { txtData = value; }
            }
            /// <summary>
            /// Location Data
            /// </summary>
            public byte[] LocationData
            {
                get { return locData; }
                set { locData = value; }
            }
            /// <summary>
            /// Text Data Length
            /// </summary>
            public int TextLength
            {
                get { return txtLength; }
                set { txtLength = value; }
            }
            /// <summary>
            /// Location Data Length
            /// </summary>
            public int LocationLength
            {
                get { return locLength; }
                set { locLength = value; }
            }
        }
        /// <summary>
        /// OCR Result Container
        /// </summary>
        public class OPOCRedDocImportResult : OPResult
        {
            private string txtToken = string.Empty;
            private string locToken = string.Empty;

            /// <summary>
            /// Default Constructor
            /// </summary>
            public OPOCRedDocImportResult() { }

            /// <summary>
            /// Constructor with Exception
            /// </summary>
            /// <param name="ex">Exception Object </param>
            public OPOCRedDocImportResult(Exception ex) : base(ex) { }

            /// <summary>
            /// Content Token that reference Server side content
            /// </summary>
            public string TextToken
            {
                get { return txtToken; }
                set { txtToken = value; }
            }
            /// <summary>
            /// Location Token that reference Server side location
            /// </summary>
            public string LocationToken
            {
                get { return locToken; }
                set { locToken = value; }
            }
        }

        /// <summary>
        /// Container to import PDF
        /// </summary>
        public class OPPDFImportData
        {
            private bool hasMorePdf;
            private int pdfLength;
            private bool importPDFPages;
            private bool importPDFEdoc;
            private bool importText;
            private bool convertPDFAnnots;
            private bool includePDFAnnots;
            private bool monochrome;

            private string pdfToken = string.Empty;
            private byte[] pdfData = new byte[0];

            private string password = string.Empty;
            /// <summary>
            /// The default resolution is 300 when the client does not send one.
            /// </summary>
            private int resolution = 300;

            /// <summary>
            /// token for the temporary pdf file
            /// </summary>
            public string PDFToken
            {
                get { return pdfToken; }
                set { pdfToken = value; }
            }
            /// <summary>
            /// flag if there is more pdf data
            /// </summary>
            public bool HasMorePDF
            {
                get { return hasMorePdf; }
                set { hasMorePdf = value; }
            }
            /// <summary>
            /// pdf data
            /// </summary>
            public byte[] PDFData
            {
                get { return pdfData; }
                set { pdfData = value; }
            }
            /// <summary>
            /// pdf length
            /// </summary>
            public int PDFLength
            {
                get { return pdfLength; }
                set { pdfLength = value; }
            }
            /// <summary>
            /// pdf password, if password protected.
            /// </summary>
            public string Password
            {
                get { return password; }
                set { password = value; }
            }
            /// <summary>
            /// import as PDF pages?
            /// </summary>
            public bool ImportPDFPages
            {
                get { return importPDFPages; }
                set { importPDFPages = value; }
            }
            /// <summary>
            /// import an blank efile?
            /// </summary>
            public bool ImportPDFEdoc
            {
                get { return importPDFEdoc; }
                set { importPDFEdoc = value; }
            }
            /// <summary>
            /// import text layer?
            /// </summary>
            public bool ImportText
            {
                get { return importText; }
                set { importText = value; }
            }
            /// <summary>
            /// convert PDF form fields to repository annotations?
            /// </summary>
            public bool ConvertPDFAnnots
            {
                get { return convertPDFAnnots; }
                set { convertPDFAnnots = value; }
            }
            /// <summary>
            /// include PDF annotations?
            /// </summary>
            public bool IncludePDFAnnots
            {
                get { return includePDFAnnots; }
                set { includePDFAnnots = value; }
            }
            /// <summary>
            /// import in grayscale?
            /// </summary>
            public bool Monochrome
            {
                get { return monochrome; }
                set { monochrome = value; }
            }
            public int Resolution
            {
                get { return resolution; }
                set { resolution = value; }
            }
        }

        /// <summary>
        /// Container for imported PDF
        /// </summary>
        public class OPPDFImportResult : OPResult
        {
            private string pdfToken = string.Empty;

            /// <summary>
            /// Token that reference the server-side temporary file
            /// </summary>
            public string PDFToken
            {
                get { return pdfToken; }
                set { pdfToken = value; }
            }

            /// <summary>
            /// Default Constructor
            /// </summary>
            public OPPDFImportResult() { }

            /// <summary>
            /// Constructor with exceptions
            /// </summary>
            /// <param name="ex">Exception object</param>
            public OPPDFImportResult(Exception ex) : base(ex) { }
        }
        #endregion

        #region OPDocExportData

        /// <summary>
        /// Container for Electronic Document Import
        /// </summary>
        public class OPElectDocImportData
        {
            private bool hasMoreTextData;
            private bool hasMoreElecData;
            private bool hasText;

            private int textLength;
            private int electLength;

            private string electToken = String.Empty;
            private string textToken = String.Empty;
            private byte[] data = new byte[0];
            private byte[] textData = new byte[0];

            private string extension = String.Empty;

            private bool autoGenerateText;

            /// <summary>
            /// Electronic Document extension.
            /// </summary>
            public string Extension
            {
                get { return extension; }
                set { extension = value; }
            }
            /// <summary>
            /// True if we should automatically generate text
            /// </summary>
            public bool AutoGenerateText
            {
                get { return autoGenerateText; }
                set { autoGenerateText = value; }
            }
            /// <summary>
            /// Token referencing chunk of temp electronic file.
            /// </summary>
            public string ElectFileToken
            {
                get { return electToken; }
                set { electToken = value; }
            }
            /// <summary>
            /// Token referencing chunk of temp text file.
            /// </summary>
            public string TextToken
            {
                get { return textToken; }
                set { textToken = value; }
            }
            /// <summary>
            /// Text data
            /// </summary>
            public byte[] TextData
            {
                get { return textData; }
                set { textData = value; }
            }

            /// <summary>
            /// Text data length.
            /// </summary>
            public int TextLength
            {
                get { return textLength; }
                set { textLength = value; }
            }
            /// <summary>
            /// Electronic data length.
            /// </summary>
            public int ElectDadaLength
            {
                get { return electLength; }
                set { electLength = value; }
            }
            /// <summary>
            /// Electronic document data.
            /// </summary>
            public byte[] Data
            {
                get { return data; }
                set { data = value; }
            }
            /// <summary>
            /// Electronic document has text sidecar.
            /// </summary>
            public bool HasText
            {
                get { return hasText; }
                set { hasText = value; }
            }
            /// <summary>
            /// Text data has more parts.
            /// Set this to true if you will be sending more text data in a subsequent call to <code>WGImpotText</code>.
            /// </summary>
            public bool HasMoreText
            {
                get { return hasMoreTextData; }
                set { hasMoreTextData = value; }
            }
            /// <summary>
            /// Has more electronic data.
            /// Set this to true if you will be sending more electronic data in a subsequent call to <code>WGImportElect</code>.
            /// </summary>
            public bool HasMoreElect
            {
                get { return hasMoreElecData; }
                set { hasMoreElecData = value; }
            }
        }
        /// <summary>
        /// Container to import text
        /// </summary>
        public class OPTextPageImportData
        {
            private bool hasMoreTextData;
            private int textLength;
            private int pageNumber;
            private bool lastPage;

            private string textToken = String.Empty;
            private byte[] textData = new byte[0];

            /// <summary>
            /// Page number. Useful when importing text.
            /// </summary>
            public int PageNumber
            {
                get { return pageNumber; }
                set { pageNumber = value; }
            }
            /// <summary>
            /// True if this is the last page. Useful when importing text.
            /// </summary>
            public bool LastPage
            {
                get { return lastPage; }
                set { lastPage = value; }
            }
            /// <summary>
            /// Token referencing chunk of temp text file.
            /// </summary>
            public string TextToken
            {
                get { return textToken; }
                set { textToken = value; }
            }
            /// <summary>
            /// Text data
            /// </summary>
            public byte[] TextData
            {
                get { return textData; }
                set { textData = value; }
            }
            /// <summary>
            /// Text data length.
            /// </summary>
            public int TextLength
            {
                get { return textLength; }
                set { textLength = value; }
            }
            /// <summary>
            /// Text data has more parts.
            /// Set this to true if you will be sending more text data in a subsequent call to <code>WGImpotText</code>.
            /// </summary>
            public bool HasMoreText
            {
                get { return hasMoreTextData; }
                set { hasMoreTextData = value; }
            }
        }
        /// <summary>
        /// Container for imported electronic data
        /// </summary>
        public class OPElectImportResult : OPResult
        {
            private string electToken = string.Empty;
            private string textToken = string.Empty;

            /// <summary>
            /// Default Constructor
            /// </summary>
            public OPElectImportResult() { }

            /// <summary>
            /// Constructor with Exception
            /// </summary>
            /// <param name="ex">Exception object</param>
            public OPElectImportResult(Exception ex) : base(ex) { } 

            /// <summary>
            /// Token that reference the server-side Electronic Document
            /// </summary>
            public string ElectFileToken
            {
                get { return electToken; }
                set { electToken = value; }
            }
            /// <summary>
            /// Token referencing server-side temporary text file.
            /// </summary>
            public string TextToken
            {
                get { return textToken; }
                set { textToken = value; }
            }
        }
        /// <summary>
        /// Container for imported text data
        /// </summary>
        public class OPTextPageImportResult : OPResult
        {
            private string textToken = String.Empty;
            /// <summary>
            /// Default constructor
            /// </summary>
            public OPTextPageImportResult() { }

            /// <summary>
            /// Constructor with exception
            /// </summary>
            /// <param name="ex">Exception object</param>
            public OPTextPageImportResult(Exception ex) : base(ex) { }

            /// <summary>
            /// Token referencing server-side temporary text file.
            /// </summary>
            public string TextToken
            {
                get { return textToken; }
                set { textToken = value; }
            }
        }
        #endregion

        #region OPFileImportData
        /// <summary>
        /// Container for File Import Data
        /// </summary>
        public class OPFileImportData
        {
            private bool hasMoreData;
            private int fileLength;

            private string importToken = string.Empty;
            private string fileName = string.Empty;
            private string mimeType = String.Empty;
            private string fileToken = string.Empty;
            private byte[] data = new byte[0];

            public string ImportToken
            {
                get { return importToken; }
                set { importToken = value; }
            }

            public string FileToken
            {
                get { return fileToken; }
                set { fileToken = value; }
            }
            /// <summary>
            /// Name of file to be imported
            /// </summary>
            public string FileName
            {
                get { return fileName; }
                set { fileName = value; }
            }
            /// <summary>
            /// Mime type of file
            /// </summary>
            public string MimeType
            {
                get { return mimeType; }
                set { mimeType = value; }
            }
            /// <summary>
            /// Length of data being sent
            /// </summary>
            public int DataLength
            {
                get { return fileLength; }
                set { fileLength = value; }
            }
            /// <summary>
            /// Data to be imported
            /// </summary>
            public byte[] Data
            {
                get { return data; }
                set { data = value; }
            }
            /// <summary>
            /// Indicates that more data is incoming
            /// </summary>
            public bool HasMoreData
            {
                get { return hasMoreData; }
                set { hasMoreData = value; }
            }
        }
        /// <summary>
        /// Contains results of a file import
        /// </summary>
        public class OPFileImportResult : OPResult
        {
            private string fileToken = string.Empty;

            /// <summary>
            /// Default Constructor
            /// </summary>
            public OPFileImportResult() { }

            /// <summary>
            /// Constructor with Exception
            /// </summary>
            /// <param name="ex">Exception Object</param>
            public OPFileImportResult(Exception ex) : base(ex) { }

            public string FileToken
            {
                get { return fileToken; }
                set { fileToken = value; }
            }
        }

        /// <summary>
        /// Contains the result of an ongoing file import
        /// </summary>
        [Serializable]
        public class OPFileImportStatus : OPResult
        {
            private bool isComplete;
            private string fileToken = string.Empty;
            /// <summary>
            /// A value of -1 means no progress has been reported yet.
            /// </summary>
            private int percentage = -1;
            private string errorMessage = string.Empty;

            /// <summary>
            /// Default Constructor
            /// </summary>
            public OPFileImportStatus() { }

            /// <summary>
            /// Constructor with Exception
            /// </summary>
            /// <param name="ex">Exception Object</param>
            public OPFileImportStatus(Exception ex) : base(ex) { }

            public string FileToken
            {
                get { return fileToken; }
                set { fileToken = value; }
            }
            public int Percentage
            {
                get { return percentage; }
                set { percentage = value; }
            }
            public bool IsComplete
            {
                get { return isComplete; }
                set { isComplete = value; }
            }
            public string ErrorMessage
            {
                get { return errorMessage; }
                set { errorMessage = value; }
            }
        }
        #endregion

        #region OPTextExtractionData
        /// <summary>
        /// Container for Text Extraction Data
        /// </summary>
        public class OPTextExtractionData
        {
            private bool hasMoreTextData;
            private bool hasText;
            private int textLength;

            private string textToken = String.Empty;
            private byte[] textData = new byte[0];

            /// <summary>
            /// Text Extraction token
            /// </summary>
            public string TextToken
            {
                get { return textToken; }
                set { textToken = value; }
            }
            /// <summary>
            /// Text Extraction data
            /// </summary>
            public byte[] TextData
            {
                get { return textData; }
                set { textData = value; }
            }

            /// <summary>
            /// Length of Extracted text
            /// </summary>
            public int TextLength
            {
                get { return textLength; }
                set { textLength = value; }
            }
            /// <summary>
            /// Text Extraction has Text data
            /// </summary>
            public bool HasText
            {
                get { return hasText; }
                set { hasText = value; }
            }
            /// <summary>
            /// Text Extraction data has More Text data
            /// </summary>
            public bool HasMoreText
            {
                get { return hasMoreTextData; }
                set { hasMoreTextData = value; }
            }
        }
        /// <summary>
        /// Result of Text Extraction
        /// </summary>
        public class OPTextExtractionResult : OPResult
        {
            private string textToken = String.Empty;

            /// <summary>
            /// Default Constructor
            /// </summary>
            public OPTextExtractionResult() { }

            /// <summary>
            /// Constructor with Exception
            /// </summary>
            /// <param name="ex">Exception Object</param>
            public OPTextExtractionResult(Exception ex) : base(ex) { }

            public string TextToken
            {
                get { return textToken; }
                set { textToken = value; }
            }
        }
        #endregion

        #region OPDocExportData
        /// <summary>
        /// Container for Range of data to export
        /// </summary>
        public class OPElectDocExportRange
        {
            private string token = string.Empty;
            private long start;
            private long end;

            /// <summary>
            /// Token that reference Server-side Document
            /// </summary>
            public string Token
            {
                get { return token; }
                set { token = value; }
            }
            /// <summary>
            /// Starting point of Data in Document
            /// </summary>
            public long Start
            {
                get { return start; }
                set { start = value; }
            }
            /// <summary>
            /// Ending point of Data in Document
            /// </summary>
            public long End
            {
                get { return end; }
                set { end = value; }
            }
        }
        /// <summary>
        /// Container for Document Image Export Range
        /// </summary>
        public class OPDocImagesExportRange
        {
            /// <summary>
            /// The defaults describe an export that starts at page 1, with page 2 next and one page
            /// remaining.
            /// </summary>
            private int curPageId = 1;
            private int nextPageId = 2;
            private int pageLeft = 1;
            private long start;
            private long end;
            private string token = string.Empty;

            /// <summary>
            /// Current Export Image Id
            /// </summary>
            public int CurrentPageId
            {
                get { return curPageId; }
                set { curPageId = value; }
            }
            /// <summary>
            /// Next Image Id to be exported
            /// </summary>
            public int NextPageId
            {
                get { return nextPageId; }
                set { nextPageId = value; }
            }
            /// <summary>
            /// Remaining pages to be exported
            /// </summary>
            public int PageLeft
            {
                get { return pageLeft; }
                set { pageLeft = value; }
            }
            /// <summary>
            /// Token that Reference Server-Side Temporary Files
            /// </summary>
            public string Token
            {
                get { return token; }
                set { token = value; }
            }
            /// <summary>
            /// Starting Point of Image Data
            /// </summary>
            public long Start
            {
                get { return start; }
                set { start = value; }
            }
            /// <summary>
            /// Ending Point of Image Data
            /// </summary>
            public long End
            {
                get { return end; }
                set { end = value; }
            }
        }

        /// <summary>
        /// Container for Export Result
        /// </summary>
        public class OPExportResult : OPResult
        {
            private long size;
            private byte[] rangeData = new byte[0];
            private string extension = string.Empty;
            private string token = string.Empty;

            /// <summary>
            /// Default Constructor
            /// </summary>
            public OPExportResult() { }

            /// <summary>
            /// Constructor with Exception
            /// </summary>
            /// <param name="ex">Exception Object</param>
            public OPExportResult(Exception ex) : base(ex) { }

            /// <summary>
            /// Document Data due for Exporting
            /// </summary>
            public byte[] RangeData
            {
                get { return rangeData; }
                set { rangeData = value; }
            }
            /// <summary>
            /// Token that reference Server-side temporary zip file
            /// </summary>
            public string Token
            {
                get { return token; }
                set { token = value; }
            }
            /// <summary>
            /// File Size
            /// </summary>
            public long Size
            {
                get { return size; }
                set { size = value; }
            }
            /// <summary>
            /// File Extension
            /// </summary>
            public string Extension
            {
                get { return extension; }
                set { extension = value; }
            }
        }
        /// <summary>
        /// Container for Export Image Result
        /// </summary>
        public class OPDocImagesExportResult : OPResult
        {
            private long size;
            private int nextPageId = 1;
            private int pageLeft = 1;
            private byte[] rangeData = new byte[0];
            private string token = string.Empty;

            /// <summary>
            /// Default Constructor
            /// </summary>
            public OPDocImagesExportResult() { }

            /// <summary>
            /// Constructor with Exception
            /// </summary>
            /// <param name="ex">Exception Object</param>
            public OPDocImagesExportResult(Exception ex) : base(ex) { }

            /// <summary>
            /// Next Image Page Id
            /// </summary>
            public int NextPageId
            {
                get { return nextPageId; }
                set { nextPageId = value; }
            }
            /// <summary>
            /// Remaining Image Page to be exported
            /// </summary>
            public int PageLeft
            {
                get { return pageLeft; }
                set { pageLeft = value; }
            }
            /// <summary>
            /// Data due for Exporting
            /// </summary>
            public byte[] RangeData
            {
                get { return rangeData; }
                set { rangeData = value; }
            }
            /// <summary>
            /// Token that reference Server-side temporary zip file
            /// </summary>
            public string Token
            {
                get { return token; }
                set { token = value; }
            }
            /// <summary>
            /// File Size
            /// </summary>
            public long Size
            {
                get { return size; }
                set { size = value; }
            }
        }
        #endregion

        #region OPImportResult

        /// <summary>
        /// Container for import result for efile, text and images
        /// </summary>
        public class OPImportResult : OPResult
        {
            /// <summary>
            /// Default Constructor
            /// </summary>
            public OPImportResult() { }

            /// <summary>
            /// Constructor with Exception
            /// </summary>
            /// <param name="ex">Exception Object</param>
            public OPImportResult(Exception ex) : base(ex) { }
        }
        #endregion

        /// <summary>
        /// Temporary Content for comparison
        /// </summary>
        private class TempContent : IStoredContent
        {
            public Token Token { get; set; }

            public string mimeType { get; set; }
        }

        /// <summary>
        /// Result of a signature verification
        /// </summary>
        public class OPSigVerification
        {
            private OPVerificationStatus status;
            private System.DateTime validateTime = System.DateTime.MinValue;
            private string msg = string.Empty;
            private int errorCode = 0;
            /// <summary>
            /// The verification status
            /// </summary>
            public OPVerificationStatus Status
            {
                get { return status; }
                set { status = value; }
            }
            /// <summary>
            /// the validation time
            /// </summary>
            public DateTime VerificationDateTime
            {
                get { return validateTime; }
                set { validateTime = value; }
            }
            /// <summary>
            /// Error message
            /// </summary>
            public string ErrorMessage
            {
                get { return msg; }
                set { msg = value; }
            }
            /// <summary>
            /// Flag to indicate if verification has error
            /// </summary>
            public int ErrorCode
            {
                get { return errorCode; }
                set { errorCode = value; }
            }
            public static OPSigVerification[] Create(Session session, int docId, int[] sigIDs, bool compareToLatestVersion)
            {
                // The result is indexed like sigIDs. A requested id that does not match any
                // signature on the document leaves a null in its slot.
                var result = new OPSigVerification[sigIDs.Length];
                var lSignatureIds = new List<int>(sigIDs);

                DocumentInfo doc = Document.GetDocumentInfo(docId, session);
                DocumentSignatureInfoCollection signatures = doc.GetSignatures();
#pragma warning disable CS6042 // Use either synchronous or asynchronous method, not both.
                foreach (DocumentSignatureInfo lfSignature in signatures)
                {
                    Dictionary<string, Object> iResultHolder = new Dictionary<string, object>();
                    // IndexOf returns the first position. If an id appears twice in sigIDs, only
                    // that first slot is filled and the duplicate stays null.
                    int index = lSignatureIds.IndexOf(lfSignature.Id);
                    if(index >= 0)
                    {
                        // A certificate store is created for each matching signature, not once for
                        // the whole call.
                        var certStore = new LfCertificateStore(session);
                        var verificationResult = new OPSigVerification();
                        
                        try
                        {
                            // try to verify
                            // check if expired is allowed
                            OPVerificationStatus vstatus = VerifySignature(certStore, lfSignature, compareToLatestVersion, true, true);
                            if (vstatus == OPVerificationStatus.Success)
                            {
                                verificationResult.Status = OPVerificationStatus.Success;
                            }
                            else
                            {
                                // check if untrusted counter sig is allowed
                                OPVerificationStatus fallbackStatus = VerifySignature(certStore, lfSignature, compareToLatestVersion, false, true);
                                if (fallbackStatus == OPVerificationStatus.Success)
                                {
                                    verificationResult.Status = OPVerificationStatus.UntrustedCounterSignature;
                                }
                                else
                                {
                                    // check if untrusted cert is allowed
                                    fallbackStatus = VerifySignature(certStore, lfSignature, compareToLatestVersion, false, false);
                                    if (fallbackStatus == OPVerificationStatus.Success)
                                    {
                                        verificationResult.Status = OPVerificationStatus.UnTrustedCertifcateChain;
                                    }
                                    else
                                    {
                                        // If every check fails, the status reported is the one
                                        // from the strictest check, not the one from the last
                                        // fallback.
                                        verificationResult.Status = vstatus;
                                    }
                                }
                            }
                        }
                        catch(Exception e)
                        {
                            // On an exception, Status stays at its default value and only the
                            // message is set. ErrorCode stays 0 here.
                            verificationResult.ErrorMessage = e.Message;
                        }

                        // record verification time in UTC
                        verificationResult.VerificationDateTime = System.DateTime.UtcNow;
                        result[index] = verificationResult;
                    }
                }
#pragma warning restore CS6042 // Use either synchronous or asynchronous method, not both.
                return result;
            }
        }

        public class OPSigDelete
        {
            private string msg = string.Empty;
            private int errorCode = 0;

            /// <summary>
            /// Exception Message
            /// </summary>
            public string ErrorMessage
            {
                get { return msg; }
                set { msg = value; }
            }
            /// <summary>
            /// Error Code
            /// </summary>
            public int ErrorCode
            {
                get { return errorCode; }
                set { errorCode = value; }
            }
            public static OPSigDelete[] Create(Session session, int entryId, int[] sigIDs, bool invalidateCounterSigs)
            {
                // Every slot gets an OPSigDelete instance. An id that is not found ends with an
                // empty message and code 0, the same as a successful delete.
                var result = new OPSigDelete[sigIDs.Length];

                DocumentInfo doc = Document.GetDocumentInfo(entryId, session);
#pragma warning disable CS6042 // Use either synchronous or asynchronous method, not both.
                // The signature collection is fetched once before any delete. Later iterations
                // still see the signatures as they were listed at that point.
                DocumentSignatureInfoCollection signatures = doc.GetSignatures();
#pragma warning restore CS6042 // Use either synchronous or asynchronous method, not both.
                // The loop runs in reverse over the requested ids, but each result stays at the
                // same index as its id.
                for (int i = sigIDs.Length - 1; i >= 0; i--)
                {
                    int sigId = sigIDs[i];
                    result[i] = new OPSigDelete();
#pragma warning disable CS6042 // Use either synchronous or asynchronous method, not both.
                    foreach (DocumentSignatureInfo lfSignature in signatures)
                    {
                        if (lfSignature.Id == sigId)
                        {
                            try
                            {
                                // Delete is followed by Save, so the deletion has to be persisted
                                // for it to take effect. When invalidateCounterSigs is set,
                                // counter-signatures may be affected as well.
                                lfSignature.Delete(invalidateCounterSigs);
                                lfSignature.Save();
                            }
                            catch (ObnevioRepositoryException ex)
                            {
                                // Repository errors carry their own error code. Any other
                                // exception reports only a message and leaves the code at 0.
                                result[i].ErrorCode = ex.ErrorCode;
                                result[i].ErrorMessage = ex.Message;
                                continue;
                            }
                            catch (Exception e)
                            {
                                result[i].ErrorMessage = e.Message;
                                continue;
                            }
                        }
                    }
#pragma warning restore CS6042 // Use either synchronous or asynchronous method, not both.
                }
                return result;
            }
        }
        /// <summary>
        /// Document Signature Container
        /// </summary>
        public sealed partial class OPDocumentSignature
        {
            public OPCertificateInfo Certificate { get; set; }
            /// <summary>
            /// Certificate Thumbprint used to sign
            /// </summary>
            public string CertificateThumbprint
            {
                get { return certThumbPrint; }
                set { certThumbPrint = value; }
            }
            /// <summary>
            /// Signature ID
            /// </summary>
            public int SignatureId
            {
                get { return id; }
                set { id = value; }
            }
            /// <summary>
            /// Document ID
            /// </summary>
            public int DocumentId
            {
                get { return docid; }
                set { docid = value; }
            }
            /// <summary>
            /// Version of document signed.
            /// </summary>
            public int Version
            {
                get { return version; }
                set { version = value; }
            }
            /// <summary>
            /// User Comments.
            /// </summary>
            public string Comment
            {
                get { return comment; }
                set { comment = value; }
            }
            /// <summary>
            /// Signing time
            /// </summary>
            public DateTime SigingTime
            {
                get { return signingtime; }
                set { signingtime = value; }
            }
            /// <summary>
            /// Signing Image
            /// </summary>
            public byte[] SigningImage
            {
                get { return signingImage; }
                set { signingImage = value; }
            }
            /// <summary>
            /// Signing image mime-type.
            /// </summary>
            public string SigningImageMimeType
            {
                get { return imageMimeType; }
                set { imageMimeType = value; }
            }
            /// <summary>
            /// Counter signatures
            /// </summary>
            public int[] CounterSignatures
            {
                get { return counterSigIds; }
                set { counterSigIds = value; }
            }
            /// <summary>
            /// Target Signature.
            /// </summary>
            public int[] TargetSignature
            {
                get { return targetSigIds; }
                set { targetSigIds = value; }
            }
            /// <summary>
            /// Signer
            /// </summary>
            public string Signer
            {
                get { return signer; }
                set { signer = value; }
            }

            /// <summary>
            /// Create the signature
            /// </summary>
            /// <param name="session">RS session</param>
            /// <param name="entryId"></param>
            /// <returns></returns>
            public static OPDocumentSignature[] Create(Session session, int entryId)
            {
                DocumentInfo doc = Document.GetDocumentInfo(entryId, session);
                DocumentSignatureInfoCollection signatures = doc.GetSignatures();
                List<OPDocumentSignature> results = new List<OPDocumentSignature>(signatures.Count);
                // The output keeps the order of the document's signature collection. A document
                // with no signatures gives an empty array, not null.
                foreach (DocumentSignatureInfo sig in signatures)
                    results.Add(Create(sig, session));
                return results.ToArray();
            }
        }
    }
}
