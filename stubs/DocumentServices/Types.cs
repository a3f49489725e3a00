// Stands in for the plain types of Obnevio.DocumentServices (not shipped): page formats, export
// options and the event arguments of the exporter and importers.
using System;

namespace Obnevio.DocumentServices
{
    /// <summary>
    /// Native: the stored page image as it is (several pages: one multi-page TIFF); PageImage: the page image as PNG with highlights and
    /// watermarks; BMP, JPEG, PNG, TIFF, TIFFJPEG: converted images; Text, PlainText: the page text
    /// (UTF-8); Pdf: a PDF of the page images. XPS is not written.
    /// </summary>
    public enum DocumentPageFormat { Native, PageImage, BMP, JPEG, PNG, TIFF, TIFFJPEG, Text, PlainText, Pdf, XPS }

    /// <summary>What the print and export pages ask for.</summary>
    public enum ExportType { TIFF, TEXT, PDF }

    /// <summary>Options of DocumentExporter.ExportPdf. ExcludeRedacted blacks out redactions; PdfA and PdfA1b mark the file as PDF/A; the others change nothing here (annotations are drawn into the page images).</summary>
    [Flags]
    public enum PdfExportOptions
    {
        None = 0,
        Default = None,
        ExcludeRedacted = 1,
        ExcludeRedactedMetadata = 2,
        AddExportWatermarks = 4,
        PdfA = 8,
        PdfA1b = 16,
        ConvertLfaxAnnotationsToPdfAnnotations = 32,
        ExportLegacyPdfAnns = 64,
    }

    /// <summary>Raised after each page written: PageIndex pages of PageCount are done.</summary>
    public class PageExportedEventArgs : EventArgs
    {
        public PageExportedEventArgs(int pageIndex, int pageCount)
        {
            PageIndex = pageIndex;
            PageCount = pageCount;
        }

        public int PageIndex { get; }

        public int PageCount { get; }
    }

    /// <summary>Raised after each page written by an importer: LastPage is its page number.</summary>
    public class PageImportedEventArgs : EventArgs
    {
        public PageImportedEventArgs(int lastPage)
        {
            LastPage = lastPage;
        }

        public int LastPage { get; }
    }

    /// <summary>Raised when a page read from the repository does not match its stored checksum.</summary>
    public class ChecksumMismatchEventArgs : EventArgs
    {
    }
}
