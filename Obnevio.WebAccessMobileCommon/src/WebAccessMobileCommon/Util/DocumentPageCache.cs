using System;
using System.Collections.Generic;
using System.Linq;
using Obnevio.RepositoryAccess;

namespace WebAccessMobileCommon.Util
{
    /// <summary>
    /// The pages of one version of a document as read from the repository at one time, with the
    /// document ETag they were read under (PageCache drops the entry when the ETag changes).
    /// Pages are numbered from 1.
    /// </summary>
    public class DocumentPageCache
    {
        private readonly List<PageInfo> m_pages;
        private readonly int m_docId;
        private readonly int m_version;
        private readonly string m_eTag;
        private readonly DateTime m_dateLoaded;

        public DocumentPageCache(IEnumerable<IPageInfo> pages, int docId, int version, string eTag)
        {
            m_pages = pages.Cast<PageInfo>().ToList();
            m_docId = docId;
            m_version = version;
            m_eTag = eTag;
            m_dateLoaded = DateTime.UtcNow;
        }

        /// <summary>
        /// When the pages were read (UTC).
        /// </summary>
        public DateTime GetDateLoaded()
        {
            return m_dateLoaded;
        }

        public int GetDocID()
        {
            return m_docId;
        }

        public string GetDocumentEtag()
        {
            return m_eTag;
        }

        public int GetPageCount()
        {
            return m_pages.Count;
        }

        /// <summary>
        /// The page with the given number, from 1 to GetPageCount().
        /// </summary>
        public PageInfo GetPage(int pageNumber)
        {
            if (pageNumber < 1 || pageNumber > m_pages.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(pageNumber), pageNumber, "Document " + m_docId + " has " + m_pages.Count + " pages.");
            }
            return m_pages[pageNumber - 1];
        }

        /// <summary>
        /// The page with the given repository page id, or null when the document has none.
        /// </summary>
        public PageInfo GetPageById(long pageId)
        {
            return m_pages.FirstOrDefault(page => page.PageId == pageId);
        }
    }
}
