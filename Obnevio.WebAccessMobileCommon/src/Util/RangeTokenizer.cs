using Obnevio.WebAccess.WebStorage;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.WebAccessMobileCommon.Util
{
    public static class RangeTokenizer
    {
        /// <summary>
        /// Tokenize the string using the specified delems, with the delems as
        /// indipendent tokens
        /// </summary>
        /// <returns></returns>
        public static string[] Split(string s, string delims)
        {
            List<string> result = new List<string>();

            // Throws for an empty s; GetPages checks the length before calling this.
            bool tokenIsInDelims = delims.Contains(s.Substring(0, 1));
            string tokenStr = "";
            
            foreach (char c in s.ToCharArray())
            {
                bool delim = delims.Contains(c.ToString());
                // Each run of delimiter characters and each run of other characters becomes one
                // token, e.g. "1-3,5" gives "1","-","3",",","5"; two delimiters in a row such as
                // ",-" stay one token.
                if (tokenIsInDelims != delim)
                {
                    if (tokenStr.Length > 0)
                    {
                        result.Add(tokenStr);
                        tokenStr = "";
                    }
                    tokenIsInDelims = delim;
                }
                tokenStr += c;
            }
            if (tokenStr.Length > 0)
            {
                result.Add(tokenStr);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Parses the string passed in.  The string can be in the form of "1,2,3", "1-3"
        /// "1-3,5" and if there is a space between the values that is okay.
        /// </summary>
        /// <returns>A list of the pages to print, or null if you can't parse it</returns>
        public static List<int> GetPages(string pagesString)
        {
            string newPagesInput = pagesString;

            // remove the empty space and check for no pages
            newPagesInput = newPagesInput.Replace(" ", "");
            // Input must start with a digit, so forms like "-3" or ",1" give null.
            if (newPagesInput.Length == 0 || !Char.IsDigit(newPagesInput[0]))
            {
                return null;
            }

            try
            {
                 string[] pagesStringArray = Split(newPagesInput, ",-"); 
        
                // Now parse it into the actual page numbers
                List<int> pages = new List<int>();
                // The page before the start of a range; "1-3" adds 1, then 2 and 3, giving 1,2,3.
                int prevpage = 1;
                for (int i = 0; i < pagesStringArray.Length; i++)
                {
                    string token = pagesStringArray[i];
                
                    // Keep track of the page we are currently one

                    // If it is a - get the range
                    if ("-".Equals(token))
                    {
                        // get the end as a range
                        int end = Int32.Parse(pagesStringArray[++i]);
                        // A range whose end is below its start adds nothing, e.g. "5-3" yields
                        // only 5.
                        for (int pp = prevpage + 1; pp <= end; pp++)
                        {
                            pages.Add(pp);
                        }
                        prevpage = end;
                    }
                
                    // Skip over a ,
                    else if (",".Equals(token))
                    { }
                
                    // Add to the list if its just a page number
                    else
                    {
                        int page = Int32.Parse(token);
                        pages.Add(page);
                        prevpage = page;
                    }
                }
                return pages;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Opposite of GetPages: sorts a copy, so the input list is not changed, and merges
        /// consecutive runs, e.g. 5,1,2,3 gives "1-3,5".
        /// </summary>
        public static string ConvertListToRange(List<int> inList)
        {
            if (inList == null || inList.Count == 0)
            {
                return "";
            }

            if (inList.Count == 1)
            {
                return inList[0].ToString();
            }

            // Make a copy
            List<int> list = new List<int>(inList);

            // Sort it
            list.Sort();
            List<RangeObj> rangeList = new List<RangeObj>();
            RangeObj rng = new RangeObj(list[0]);
            for (int i = 1; i < list.Count; i++)
            {
                // A repeated number also breaks the run, so 2,2 gives "2,2".
                if (list[i] != list[i - 1] + 1)
                {
                    rng.End = list[i - 1];
                    rangeList.Add(rng);
                    rng = new RangeObj(list[i]);
                }
            }
            rng.End = list[list.Count - 1];
            rangeList.Add(rng);

            List<string> rangeStringList = new List<string>();
            foreach (RangeObj tr in rangeList)
            {
                rangeStringList.Add(tr.ToString());
            }
            return string.Join(",", rangeStringList.ToArray());
        }

        /// <summary>
        /// Private class to help when printing pages
        /// </summary>
        private class RangeObj
        {
            public RangeObj(int start)
            {
                this.Start = start;
                this.End = start;
            }

            public int Start { get; set; }
            public int End { get; set; }

            public override string ToString()
            {
                if (Start == End)
                {
                    return Start.ToString();
                }

                return string.Format("{0}-{1}", Start, End);
            }
        }
    }
}
