// Stands in for Aspose.Pdf (a paid library, not used here): the licence call, which finds no
// licence it can verify and leaves the library unlicensed without stopping start-up, and the
// PDF document members the parts call, built on the served PDFsharp package.
using System;
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Aspose.Pdf
{
    public class License
    {
        /// <summary>Whether the licence is read from the assembly's resources rather than a file.</summary>
        public bool Embedded { get; set; }

        /// <summary>Looks for the licence; none can be verified, so the library stays unlicensed. Never throws.</summary>
        public void SetLicense(string licenseName)
        {
        }
    }

    /// <summary>One page of a PDF document.</summary>
    public sealed class Page
    {
    }

    /// <summary>A PDF document read from a file, opened with its user password where it has one.</summary>
    public class Document
    {
        private readonly PdfDocument m_source;
        private bool m_optimize;

        public Document(string path) : this(path, null) { }

        /// <summary>A wrong or missing password throws an exception with the message "Invalid password".</summary>
        public Document(string path, string password)
        {
            try
            {
                m_source = PdfReader.Open(path, password, PdfDocumentOpenMode.Import, (PdfReaderOptions)null);
            }
            catch (PdfReaderException e) when (Facades.PdfFileInfo.IsPasswordRequired(path))
            {
                throw new UnauthorizedAccessException("Invalid password", e);
            }
        }

        /// <summary>Compresses the content streams when the document is saved.</summary>
        public void Optimize()
        {
            m_optimize = true;
        }

        /// <summary>Writes the pages to a new file, without encryption.</summary>
        public void Save(string path)
        {
            using (var copy = new PdfDocument())
            {
                foreach (PdfPage page in m_source.Pages)
                {
                    copy.AddPage(page);
                }
                copy.Options.CompressContentStreams = m_optimize;
                copy.Options.NoCompression = !m_optimize;
                copy.Save(path);
            }
        }
    }
}

namespace Aspose.Pdf.Facades
{
    /// <summary>Facts about a PDF file.</summary>
    public class PdfFileInfo
    {
        public PdfFileInfo(string path)
        {
            IsEncrypted = IsPasswordRequired(path) || Open(path, null).SecuritySettings.IsEncrypted;
        }

        public bool IsEncrypted { get; }

        internal static bool IsPasswordRequired(string path)
        {
            bool asked = false;
            try
            {
                Open(path, args => { asked = true; args.Abort = true; });
            }
            catch (Exception) when (asked)
            {
            }
            return asked;
        }

        private static PdfDocument Open(string path, PdfPasswordProvider provider)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("No PDF file at " + path, path);
            }
            return PdfReader.Open(path, PdfDocumentOpenMode.InformationOnly, provider, null);
        }
    }
}
