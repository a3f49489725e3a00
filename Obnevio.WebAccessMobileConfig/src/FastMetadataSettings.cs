/*
 * Wraps a FastMetadata configuration node and exposes a size threshold and an on/off switch,
 * reading and writing both through ConfigNode's GetAttribute and SetAttribute. A threshold that is
 * missing, not a number, or not positive falls back to the default, both when it is read and when
 * it is written.
 */
using Obnevio.WebAccessMobileConfig.Util;
using System;
using System.Xml.XPath;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    /// <summary>
    /// Represents a FastMetadata settings node in WALConfig.xml.
    /// </summary>
    public class FastMetadataSettings : ConfigNode
    {
        /// <summary>
        /// Used when the stored threshold is missing, cannot be parsed, or is zero or negative.
        /// </summary>
        public const int DEFAULT_FAST_METADATA_THRESHOLD = 10;

        public FastMetadataSettings(XPathNavigator node) 
            : base(node)
        {
        }

        /// <summary>
        /// The threshold size for fast metadata, in MB
        /// </summary>
        public int FastMetadataThreshold
        {
            get
            {
                try
                {
                    string thresholdString = GetAttribute("FastMetadataThreshold");
                    int threshold;
                    // The checks short-circuit, so TryParse only sees non-empty text; "0", "-5"
                    // and "abc" all yield 10.
                    if (string.IsNullOrEmpty(thresholdString) || !int.TryParse(thresholdString, out threshold) || threshold <= 0)
                        threshold = DEFAULT_FAST_METADATA_THRESHOLD;
                    return threshold;
                }
                catch (Exception)
                {
                    return DEFAULT_FAST_METADATA_THRESHOLD;
                }
            }
            set
            {
                int threshold = value;
                if (threshold <= 0)
                    threshold = DEFAULT_FAST_METADATA_THRESHOLD;
                SetAttribute("FastMetadataThreshold",threshold.ToString());
            }
        }

        public bool Enabled
        {
            get
            {
                // The comparison is ordinal and case-sensitive, so a missing attribute, "Yes",
                // "no" or any other text counts as enabled; only the exact text "No" disables.
                return !String.Equals(GetAttribute("Enabled"), "No");
            }
            set
            {
                SetAttribute("Enabled", value ? "Yes" : "No");
            }
        }
    }
}
