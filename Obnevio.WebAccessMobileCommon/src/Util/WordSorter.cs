/*
 * Orders WordInfo objects by ascending Top for non-generic sorts; equal Top values compare as 0,
 * and any other argument type fails the cast.
 */
using System.Collections;

namespace Obnevio.WebAccessMobileCommon.Util
{
    public class WordSorter : IComparer
    {
        public int Compare(object w1, object w2)
        {
            WordInfo word1 = (WordInfo)w1;
            WordInfo word2 = (WordInfo)w2;
            if (word1.Top < word2.Top)
                return -1;
            else if (word1.Top == word2.Top)
                return 0;
            return 1;
        }
    }
}
