using Obnevio.RepositoryAccess;

namespace Obnevio.WebAccessMobileCommon
{
    /// <summary>
    /// Translates client fuzzy types into fuzzy types used by the SDK
    /// </summary>
    public class WAMFuzzyTypeTranslation
    {
        /// <summary>
        /// Converts from the mobile version of the fuzzy type enum to the repository access version of the fuzzy type enum.
        /// </summary>
        /// <param name="type">The client fuzzy type.</param>
        /// <returns>The fuzzy type for the RepositoryAccess object model.</returns>
        public static FuzzyType ClientFuzzyTypeToFuzzyType(Client_Fuzzy_Type type)
        {
            // Each client value maps one-to-one to its RepositoryAccess equivalent.
            switch (type)
            {
                case Client_Fuzzy_Type.FUZZY_TYPE_NONE_FUZZY:
                    return FuzzyType.NoneFuzzy;
                case Client_Fuzzy_Type.FUZZY_TYPE_BY_LETTER_NUM:
                    return FuzzyType.ByLetterNum;
                case Client_Fuzzy_Type.FUZZY_TYPE_BY_PERCENTAGE:
                // Any value not matched above, including an integer cast outside the enum, falls
                // back to ByPercentage.
                default:
                    return FuzzyType.ByPercentage;
            }
        }
    }
}
