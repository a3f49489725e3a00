/*
 * Holds image cache limits that the constructor sets to defaults and then overrides once from node
 * attributes. The setters are private, so the values are fixed after construction.
 */
using System;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    public class ImageCacheSettings : ConfigNode, IImageCacheSettings
    {
        public TimeSpan ImageExpiration { get; private set; }
        public long MaxCacheSize { get; private set; }
        public int UserCacheLimit { get; private set; }

        public ImageCacheSettings(System.Xml.XPath.XPathNavigator node)
            : base(node)
        {
            ImageExpiration = new TimeSpan(0, 2, 0);
            // The L suffixes force 64-bit arithmetic: 100 × 1024 × 1024 × 512 = 53,687,091,200,
            // which would overflow an int.
            MaxCacheSize = 100 * 1024L * 1024L * 512L;
            UserCacheLimit = 10;

            // A null node keeps all three defaults; DefaultSettings passes null and builds a new
            // instance on each access.
            if (node != null)
                ReadSettings();
        }

        public static ImageCacheSettings DefaultSettings
        {
            get { return new ImageCacheSettings(null); }
        }

        private void ReadSettings()
        {
            string maxCacheSize = GetAttribute("MaxCacheSize", null);
            long maxCacheSizeValue;
            if (!string.IsNullOrEmpty(maxCacheSize) && long.TryParse(maxCacheSize, out maxCacheSizeValue))
                MaxCacheSize = maxCacheSizeValue;

            string attrUserCacheLimit = GetAttribute("UserCacheLimit", null);
            int userCacheLimit;
            if (!string.IsNullOrEmpty(attrUserCacheLimit) && int.TryParse(attrUserCacheLimit, out userCacheLimit))
                UserCacheLimit = userCacheLimit;

            string imageExpiration = GetAttribute("ImageExpiration", null);
            int imageExpirationValue;
            if (!string.IsNullOrEmpty(imageExpiration) && int.TryParse(imageExpiration, out imageExpirationValue))
                ImageExpiration = new TimeSpan(0, 0, imageExpirationValue);
        }
    }
}
