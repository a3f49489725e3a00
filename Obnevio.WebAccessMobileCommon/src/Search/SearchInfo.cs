using System;
using System.Xml.Serialization;

namespace Obnevio.WebAccessMobileCommon.Search
{
    /// <summary>
    /// Search information used in synchronous search or asynchronous search.
    /// </summary>
    [Serializable]
    public class SearchInfo
    {
        /// <summary>
        /// A new search defaults to a text search with no searched fields, so SearchedFields is an
        /// empty array rather than null.
        /// </summary>
        private bool m_containsTextSearch = true;
        private string[] m_searchedFields = new string[] { };

        /// <summary>
        /// Constructor
        /// </summary>
        public SearchInfo()
        {
        }

        /// <summary>
        /// Controls if the search is a Text-based search or an attribute/field based search..
        /// </summary>
        public bool ContainsTextSearch
        {
            set { m_containsTextSearch = value; }
            get { return m_containsTextSearch; }
        }

        /// <summary>
        /// Fields searched upon. This only applies to attribute/field based search.
        /// </summary>
        public string[] SearchedFields
        {
            set { m_searchedFields = value; }
            get { return m_searchedFields; }
        }
    }
}
