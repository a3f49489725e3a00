using Obnevio.WebAccessMobile.Model;

namespace Obnevio.WebAccessMobile.Listings
{
    /// <summary>
    /// Sorting type
    /// </summary>
    public enum ListSortingType
    {
        /// <summary>
        /// Entry name ascend.
        /// </summary>
        Name_Asc,
        /// <summary>
        /// Entry name descend.
        /// </summary>
        Name_Desc,
        /// <summary>
        /// Last Modified Date ascend.
        /// </summary>
        LastModified_Asc,
        /// <summary>
        /// Last Modified Date descend.
        /// </summary>
        LastModified_Desc,
        /// <summary>
        /// Template Name ascend.
        /// </summary>
        TemplateName_Asc,
        /// <summary>
        /// Template Name descend.
        /// </summary>
        TemplateName_Desc,
        /// <summary>
        /// Creation Date ascend.
        /// </summary>
        CreationDate_Asc,
        /// <summary>
        /// Creation Date descend.
        /// </summary>
        CreationDate_Desc,

        /// <summary>
        /// Relevance Ranking descend.
        /// </summary>
        RelevanceRanking_Desc_HitCount_Desc
    }
}
