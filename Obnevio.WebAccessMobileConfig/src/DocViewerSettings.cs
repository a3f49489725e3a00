using Obnevio.WebAccessMobileConfig.Util;
using System;
using System.Xml.XPath;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    public class DocViewerSettings : ConfigNode
    {
        /// <summary>
        /// Creates a new DocViewerSettings object wrapping the given XML node.
        /// </summary>
        /// <param name="node">The XML node containing the document viewer settings</param>
        public DocViewerSettings(XPathNavigator node)
            : base(node)
        {
        }

        /// <summary>
        /// Gets or sets whether 8-bit TIFF Tiles should be forced.
        /// </summary>
        public bool Force8BitTiles
        {
            get
            {
                // Reading has a side effect: a missing or empty attribute is written back as
                // "False" before false is returned.
                if (String.IsNullOrEmpty(GetAttribute("Force8BitTiles")))
                {
                    SetAttribute("Force8BitTiles", "False");
                    return false;
                }
                else
                {
                    bool isForce8BitTilesEnabled = false;
                    // Unparseable text leaves the result false. bool.TryParse ignores case, so
                    // "true" and "True" both read as true.
                    Boolean.TryParse(GetAttribute("Force8BitTiles"), out isForce8BitTilesEnabled);
                    return isForce8BitTilesEnabled;
                }
            }
            set
            {
                try
                {
                    // bool.ToString writes "True" or "False", which the getter parses back.
                    SetAttribute("Force8BitTiles", (value.ToString()));
                }
                catch (Exception)
                {
                    SetAttribute("Force8BitTiles", "False");
                }
            }
        }
    }
}
