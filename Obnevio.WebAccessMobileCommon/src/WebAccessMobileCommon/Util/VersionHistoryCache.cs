using Obnevio.RepositoryAccess;
using Obnevio.WebAccess.WebStorage;
using System;
using System.Collections.Concurrent;

namespace WebAccessMobileCommon.Util
{
    /// <summary>
    /// Holds no state; the clear and trim methods do nothing and every lookup goes to the document
    /// itself.
    /// </summary>
    public class VersionHistoryCache
    {
        // We are going thru a process of trying to remove this class,
        // leaving these method stubs for now, in case there are leftover uses
        // in code that is sensitive to removal of methods.

        public void ClearDocumentCache(int docId)
        {

        }

        /// <summary>
        /// Walks the full version history every call; returns null when no version matches
        /// versionNum.
        /// </summary>
        public DocumentVersion GetVersion(DocumentInfo doc, int versionNum)
        {
            // while we don't use the cache anymore, this method did have 
            // the side-effect of making sure the history is loaded,
            // and calling this with an out of range version number
            // can help make sure that the version history is loaded.

            foreach (var vers in doc.GetVersionHistory())
            {
                var pVersion = (DocumentVersion)vers;
                if (pVersion.Version == versionNum)
                {
                    return pVersion;
                }
            }

            return null;
        }

        public DocumentStatistics GetVersionStatistics(DocumentInfo doc, int versionNum)
        {
            var pVersion = GetVersion(doc, versionNum);
            // Throws NullReferenceException when versionNum matches no version, because GetVersion
            // returns null.
            return pVersion.GetStatistics();
        }

        public void TrimCache(TimeSpan maxAge)
        {

        }
    }
}
