/*
 * Bundles a repository with one document's info, its page cache, one page and, when a positive
 * version number is given, that version. All values are loaded from the repository's caches in the
 * constructor and are then only read.
 */
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using WebAccessMobileCommon.Util;

namespace Obnevio.WebAccessMobileCommon.Imaging
{
    public class WAMPage
    {
        private WAMRepository m_repo;

        private DocumentInfo m_document;

        private DocumentVersion m_version;

        private PageInfo m_page;

        private DocumentPageCache m_docPages;

        public WAMRepository Repository => m_repo;

        public DocumentInfo DocumentInfo => m_document;

        public DocumentVersion DocumentVersion => m_version;

        public PageInfo Page => m_page;

        public DocumentPageCache Pages => m_docPages;

        /// <summary>
        /// Page lookup happens before the document entry is fetched; an entry that is not a
        /// DocumentInfo makes the cast throw.
        /// </summary>
        public WAMPage(WAMRepository repo, int documentId, int versionNum, int pageNum)
        {
            DocumentPageCache pages = repo.PageCache.GetPages(repo, documentId, versionNum, OpenOption.UseCached);
            PageInfo page = pages.GetPage(pageNum);
            DocumentInfo documentInfo = (DocumentInfo)repo.OpenEntries.GetEntry(documentId, OpenOption.UseCached, ShortcutOption.FollowShortcut);
            // For a version number of 0 or less, DocumentVersion stays null.
            if (versionNum > 0)
            {
                m_version = repo.VersionHistoryCache.GetVersion(documentInfo, versionNum);
            }
            m_repo = repo;
            m_document = documentInfo;
            m_page = page;
            m_docPages = pages;
        }
    }
}
