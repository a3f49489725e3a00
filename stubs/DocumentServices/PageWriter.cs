// Stands in for the page writing shared by the importers of Obnevio.DocumentServices (not shipped):
// where the next page goes in the repository document, and how an image or text becomes a page.
using System;
using System.IO;
using Obnevio.RepositoryAccess;

namespace Obnevio.DocumentServices
{
    internal class PageWriter
    {
        private readonly DocumentInfo m_document;
        private readonly int m_position;
        private readonly bool m_overwrite;
        private int m_written;

        /// <summary>From page position (1-based; 0 or less: after the last page), over the existing pages or before them.</summary>
        internal PageWriter(DocumentInfo document, int position, bool overwrite)
        {
            if (document == null)
            {
                throw new InvalidOperationException("No document to import into.");
            }
            m_document = document;
            m_position = position;
            m_overwrite = overwrite;
        }

        /// <summary>The page number written last.</summary>
        internal int LastPage { get; private set; }

        internal PageInfo Next()
        {
            int number = m_position <= 0 ? m_document.PageCount + 1 : m_position + m_written;
            m_written++;
            LastPage = number;
            return m_overwrite && number <= m_document.PageCount ? m_document.GetPageInfo(number) : m_document.InsertPage(number);
        }

        internal static void WriteImage(PageInfo page, byte[] image)
        {
            using (Stream part = page.WritePagePart(PagePart.Image, image.Length))
            {
                part.Write(image, 0, image.Length);
            }
        }
    }
}
