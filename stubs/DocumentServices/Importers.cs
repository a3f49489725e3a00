// Stands in for the importers of Obnevio.DocumentServices (not shipped): DocumentImporter (image
// files and text files as pages, files as the electronic document), PdfExtractor (PDF pages, their
// text and images, through the served PdfPig package) and TextExtractor (text of the electronic
// document as page text), all writing into a document of the repository stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Obnevio.RepositoryAccess;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Obnevio.DocumentServices
{
    public class DocumentImporter
    {
        private volatile bool m_cancel;

        public DocumentInfo Document { get; set; }

        /// <summary>First page written (1-based); 0 or less: after the last page.</summary>
        public int PagePosition { get; set; }

        /// <summary>Write over the pages from PagePosition on, instead of inserting before them.</summary>
        public bool OverwritePages { get; set; }

        /// <summary>Lines of text on each page made by ImportText.</summary>
        public int TextLinesPerPage { get; set; } = SourceFiles.LinesPerPage;

        /// <summary>Kept for the caller, which extracts the text of the electronic document when it is set.</summary>
        public bool ExtractTextFromEdoc { get; set; }

        public event EventHandler<PageImportedEventArgs> ImportedPageEvent;

        public void CancelImport()
        {
            m_cancel = true;
        }

        /// <summary>Each frame of an image file, or each page of a PDF, becomes a page image.</summary>
        public void ImportImages(string path)
        {
            using (FileStream file = File.OpenRead(path))
            {
                ImportImages(file);
            }
        }

        public void ImportImages(FileStream file)
        {
            byte[] data = ReadAll(file);
            var images = new List<byte[]>();
            if (SourceFiles.IsPdf(data))
            {
                using (PdfDocument pdf = SourceFiles.OpenPdf(data, null))
                {
                    foreach (Page page in pdf.GetPages())
                    {
                        images.Add(SourceFiles.PageImage(page));
                    }
                }
            }
            else
            {
                images.AddRange(SourceFiles.ImagePages(data));
            }
            var writer = new PageWriter(Document, PagePosition, OverwritePages);
            foreach (byte[] image in images)
            {
                if (m_cancel) break;
                PageWriter.WriteImage(writer.Next(), image);
                ImportedPageEvent?.Invoke(this, new PageImportedEventArgs(writer.LastPage));
            }
        }

        public void ImportText(string path)
        {
            using (FileStream file = File.OpenRead(path))
            {
                ImportText(file);
            }
        }

        /// <summary>UTF-8 unless the file starts with a byte-order mark.</summary>
        public void ImportText(FileStream file)
        {
            ImportText(file, Encoding.UTF8);
        }

        /// <summary>The text, TextLinesPerPage lines to a page.</summary>
        public void ImportText(FileStream file, Encoding encoding)
        {
            string text;
            using (var reader = new StreamReader(file, encoding, true, 4096, true))
            {
                text = reader.ReadToEnd();
            }
            var writer = new PageWriter(Document, PagePosition, OverwritePages);
            foreach (string pageText in SourceFiles.SplitLines(text, TextLinesPerPage))
            {
                if (m_cancel) break;
                writer.Next().WriteTextPagePart(pageText);
                ImportedPageEvent?.Invoke(this, new PageImportedEventArgs(writer.LastPage));
            }
        }

        /// <summary>The file becomes the document's electronic document, of that MIME type.</summary>
        public void ImportEdoc(string mimeType, string path)
        {
            byte[] data = File.ReadAllBytes(path);
            using (Stream edoc = Document.WriteEdoc(mimeType, data.Length))
            {
                edoc.Write(data, 0, data.Length);
            }
        }

        internal static byte[] ReadAll(Stream stream)
        {
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }

    /// <summary>Imports the pages of a PDF file into a document: page text and page image, page by page.</summary>
    public class PdfExtractor
    {
        public enum PDFContentType { UseProgramDefaults, Minimal }

        public delegate void PdfPageImportDelegate(object context, int pagesProcessed, int totalPages, ref bool cancel);

        private PdfPageImportDelegate m_callback;
        private object m_context;
        private int m_processed;
        private int m_total;

        /// <summary>The key is kept and not checked: the stand-in verifies no licence key.</summary>
        public PdfExtractor(string licenseKey)
        {
        }

        public bool ImportPages { get; set; }

        public bool ImportImages { get; set; }

        public bool ImportText { get; set; }

        /// <summary>Keep the PDF as the document's electronic document (application/pdf, extension pdf).</summary>
        public bool ImportEdoc { get; set; } = true;

        public PDFContentType PDFContent { get; set; }

        public string UserPassword { get; set; }

        public int GetPagesProcessed() => m_processed;

        public int GetTotalPages() => m_total;

        /// <summary>Called after each page; setting cancel stops the import.</summary>
        public void SetPdfPageImportDelegate(PdfPageImportDelegate callback, object context)
        {
            m_callback = callback;
            m_context = context;
        }

        /// <summary>Without ImportPages no page is made; otherwise each PDF page is added after the last page.</summary>
        public void ImportPDFFile(string path, DocumentInfo document)
        {
            using (PdfDocument pdf = SourceFiles.OpenPdf(File.ReadAllBytes(path), UserPassword))
            {
                if (ImportEdoc)
                {
                    new DocumentImporter { Document = document }.ImportEdoc("application/pdf", path);
                    document.Extension = "pdf";
                }
                m_total = pdf.NumberOfPages;
                m_processed = 0;
                var writer = new PageWriter(document, 0, false);
                foreach (Page page in pdf.GetPages())
                {
                    if (ImportPages)
                    {
                        PageInfo target = writer.Next();
                        if (ImportText)
                        {
                            target.WriteTextPagePart(SourceFiles.PageText(page));
                        }
                        if (ImportImages)
                        {
                            PageWriter.WriteImage(target, SourceFiles.PageImage(page));
                        }
                    }
                    m_processed++;
                    bool cancel = false;
                    m_callback?.Invoke(m_context, m_processed, m_total, ref cancel);
                    if (cancel) break;
                }
            }
        }
    }

    /// <summary>Reads the text of a document's electronic document (PDF, DOCX, text, HTML, XML...) into its pages.</summary>
    public class TextExtractor : IDisposable
    {
        public static bool IsExtractorAvailable() => true;

        public static TextExtractor LoadExtractor() => new TextExtractor();

        /// <summary>Write the text over the pages from page 1 on, instead of adding pages after the last.</summary>
        public bool OverwriteText { get; set; }

        public event EventHandler<PageImportedEventArgs> ImportingPageEvent;

        public bool IsExtensionSupported(string extension) => SourceFiles.IsTextExtension(extension);

        /// <summary>False when the document has no electronic document of a supported kind, or no text.</summary>
        public bool ExtractFrom(DocumentInfo document)
        {
            if (!document.IsElectronicDocument || !IsExtensionSupported(document.Extension))
            {
                return false;
            }
            string mime;
            byte[] data;
            using (ObnevioReadStream edoc = document.ReadEdoc(out mime))
            {
                data = edoc.ToArray();
            }
            List<string> pages = SourceFiles.TextPages(data, document.Extension);
            if (pages.TrueForAll(string.IsNullOrWhiteSpace))
            {
                return false;
            }
            var writer = new PageWriter(document, OverwriteText ? 1 : 0, OverwriteText);
            foreach (string text in pages)
            {
                writer.Next().WriteTextPagePart(text);
                ImportingPageEvent?.Invoke(this, new PageImportedEventArgs(writer.LastPage));
            }
            return true;
        }

        public void Dispose()
        {
        }
    }
}
