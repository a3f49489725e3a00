using Obnevio.RepositoryAccess.Common;

namespace Obnevio.WebAccessMobileCommon.Util
{
    /// <summary>
    /// Helper class to sort lines (by the top value)
    /// </summary>
    public class WordInfo
    {
        /// <summary>
        /// Only Top is compared by WordSorter; rectangle is ignored.
        /// </summary>
        public int Top;
        public LfRectangle rectangle;
    }
}
