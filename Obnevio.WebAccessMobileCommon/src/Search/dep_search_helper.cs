// dep_search_helper.cs
//
// This file contains the enums and structures needed to store information
//  about search filters that a user has built.

using Obnevio.RepositoryAccess;

namespace Obnevio.WebAccessMobileCommon.Search
{
    /// <summary>
    /// <para> Description of the Search type </para>
    /// </summary>
    public enum SearchType
    {
        /// <summary>
        /// <para> Light search type for the WAM login </para>
        /// </summary>
        Light = 0,

        /// <summary>
        /// <para> Full search type for the WAM repository connection </para>
        /// </summary>
        Full = 1
    }

    /// <summary>
    /// Internal to this assembly and used to describe how a date filter is bounded.
    /// </summary>
    enum DateRangeDescriptor
    {
        Any,
        Exactly,
        Before,
        After,
        Between,
        /// <summary>
        /// Relative describes a filter measured from the current date rather than between fixed
        /// dates.
        /// </summary>
        Relative,
    }

    /// <summary>
    /// Internal value type holding a digital-signature filter; copies of it share the same signer
    /// arrays.
    /// </summary>
    struct DigSigModel
    {
        public bool isHidden;
        public bool signedBy;
        /// <summary>
        /// Signer lists pair with signedBy and notSignedBy and are meaningful only when the
        /// matching flag is set.
        /// </summary>
        public string[] signBySigners;
        public bool notSignedBy;
        public string[] notSignBySigners;
        public string signingReason;
        public string dateSearchString;
    }
}
