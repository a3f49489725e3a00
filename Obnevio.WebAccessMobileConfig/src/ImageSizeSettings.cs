/*
 * Wraps an image-size node with one double threshold. Both the getter and the setter keep it
 * positive by substituting the 240,000,000 default for any other value.
 */
using Obnevio.WebAccessMobileConfig.Util;
using System;
using System.Xml.XPath;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    /// <summary>
    /// Represents the ImageSizeSettings node from WALConfig.xml.
    /// </summary>
    public class ImageSizeSettings : ConfigNode
    {
        /// <summary>
        /// The default size threshold for showing a warning before displaying an image.
        /// </summary>
        public const double DEFAULT_IMAGE_SIZE_THRESHOLD = 240000000;
                
        public ImageSizeSettings(XPathNavigator node)
            : base(node)
        {

        }

        /// <summary>
        /// The size threshold for showing a warning before displaying an image.
        /// </summary>
        public double SizeThreshold
        {
            get
            {
                try
                {
                    string threshold = GetAttribute("SizeThreshold");
                    double sizeThreshold = 0;
                    // Empty text leaves 0, which the next line maps to the default. Text that
                    // double.Parse rejects throws, and the catch also returns the default.
                    if (threshold != "")
                    {
                        sizeThreshold = double.Parse(threshold);
                    }
                    // A zero or negative stored value, such as "-1", is treated as unset.
                    return (sizeThreshold <= 0) ? DEFAULT_IMAGE_SIZE_THRESHOLD : sizeThreshold;
                }
                catch (Exception)
                {
                    return DEFAULT_IMAGE_SIZE_THRESHOLD;
                }
            }
            set
            {
                try
                {
                    double value2 = value;
                    // Non-positive input is replaced by the default before it is written, so this
                    // setter never stores zero or less.
                    if (value2 <= 0)
                    {
                        SetAttribute("SizeThreshold", DEFAULT_IMAGE_SIZE_THRESHOLD.ToString());
                    }
                    else
                    {
                        SetAttribute("SizeThreshold", value2.ToString());
                    }
                }
                catch (Exception)
                {
                    // If the write fails, one more attempt writes the default; an exception from
                    // that second call is not caught.
                    SetAttribute("SizeThreshold", DEFAULT_IMAGE_SIZE_THRESHOLD.ToString());
                }
            }
        }
    }
}
