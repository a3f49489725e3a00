using Obnevio.WebAccessMobileConfig.Util;
using System;
using System.Xml.XPath;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    /// <summary>
    /// Represents the ExportSettings node from WALConfig.xml.
    /// </summary>
    public class ExportSettings : ConfigNode
    {
        /// <summary>
        /// The default page limit for exporting documents. Must be larger than zero.
        /// </summary>
        public const int DEFAULT_PAGE_LIMIT = 75;
                
        /// <summary>
        /// PageLimit is exposed as a string but is always checked as an int on both read and write.
        /// </summary>
        public ExportSettings(XPathNavigator node)
            : base(node)
        {

        }

        /// <summary>
        /// The page limit for exporting documents. Must be larger than zero.
        /// </summary>
        public string PageLimit
        {
            get
            {
                try
                {
                    string pageLimit = GetAttribute("PageLimit");
                    // A missing, non-numeric or out-of-range value makes int.Parse throw, and the
                    // catch returns "75". Zero or negative also gives "75". A positive value is
                    // returned as the stored text.
                    return (int.Parse(pageLimit) <= 0) ? DEFAULT_PAGE_LIMIT.ToString() : pageLimit;
                }
                catch (Exception)
                {
                    return DEFAULT_PAGE_LIMIT.ToString();
                }
            }
            set
            {
                try
                {
                    // Normalised through int, so " 80 " is stored as "80". Input that does not
                    // parse is stored as "75".
                    int pageLimit = int.Parse(value);
                    if (pageLimit <= 0)
                    {
                        SetAttribute("PageLimit", DEFAULT_PAGE_LIMIT.ToString());
                    }
                    else
                    {
                        SetAttribute("PageLimit", pageLimit.ToString());
                    }
                }
                catch (Exception)
                {
                    SetAttribute("PageLimit", DEFAULT_PAGE_LIMIT.ToString());
                }
            }
        }
    }
}
