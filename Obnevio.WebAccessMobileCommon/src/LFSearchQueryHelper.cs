using System.Security.Cryptography;

namespace Obnevio.WebAccessMobileCommon
{
    public class LFSearchQueryHelper
    {
        /// <summary>
        /// Finds the index of the ending double quote that matches the starting double quote, sensitive to nested double quotes.
        /// </summary>
        /// <param name="query">Query to look through.</param>
        /// <param name="startIndex">The index of the starting double quote.</param>
        /// <returns>-1 if bad input, the length of the query if there is no ending double quote.  Otherwise, the index of the ending double quote.</returns>
        public static int QuotedStringEndIndex(string query, int startIndex)
        {
            // Doubled quotes inside the string are skipped as one literal quote. For example, for
            // "a""b" starting at 0, the result is 5.
            int ret = -1;
            if (string.IsNullOrEmpty(query) || startIndex < 0 || startIndex >= query.Length || query[startIndex] != '"')// no need to check for an opening single quote
            {
                return ret;
            }
            int i = startIndex + 1;
            while (i < query.Length)
            {
                if (query[i] == '"')
                {
                    if (i != (query.Length - 1) && query[i + 1] == '"')
                    {
                        // We found a pair of double quotes which are equivalent to a single double quote that is to be included in a string.
                        i += 2;
                    }
                    else
                    {
                        // ending double quote found
                        break;
                    }
                }
                else
                {
                    i++;
                }
            }
            return i;
        }

        /// <summary>
        /// Gets the index of the ending curly braces that matches the starting curly brace.  Pairs of double quotes are ignored and allowed to nest within.
        /// </summary>
        /// <example>{"He said ""{hi}"""}</example> returns 19 without error.
        /// <param name="query">Query to look though.</param>
        /// <param name="startIndex">The index of the starting curly brace.</param>
        /// <returns>-1 if bad input, the length of the query if there is no ending curly brace.  Otherwise, the index of the ending curly brace.</returns>
        public static int CurlyBracesStringEndIndex(string query, int startIndex)
        {
            int ret = -1;
            if (string.IsNullOrEmpty(query) || startIndex < 0 || startIndex >= query.Length || query[startIndex] != '{')
            {
                return ret;
            }
            int i = startIndex + 1;
            while (i < query.Length)
            {
                if (query[i] == '"')
                {
                    // skip over contents of quoted string
                    i = System.Math.Min(query.Length, 1 + QuotedStringEndIndex(query, i));
                    continue;
                }
                if (query[i] == '}')
                {
                    // found an ending curly brace
                    break;
                }
                i++;
            }
            return i;
        }

    }
}
