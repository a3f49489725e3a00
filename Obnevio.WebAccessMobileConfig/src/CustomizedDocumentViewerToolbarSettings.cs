/*
 * Holds the document viewer toolbar setting: an Enabled attribute plus a comma-separated list of
 * actions stored as the element's own text.
 */
using System;
using System.Linq;
using System.Xml.XPath;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    public class CustomizedDocumentViewerToolbarSettings : ConfigNode
    {
        public CustomizedDocumentViewerToolbarSettings(XPathNavigator navigator) : base(navigator) { }
        public bool Enabled
        {
            get
            {
                // Boolean.Parse throws on any text other than true or false in any case; a missing
                // attribute reads as false.
                return Boolean.Parse(GetAttribute("Enabled", "false"));
            }
            set
            {
                SetAttribute("Enabled", value.ToString());
            }
        }
        public string[] Actions
        {
            get
            {
                string val = m_node.Value;
                if (string.IsNullOrEmpty(val))
                {
                    return new string[0];
                }
                // Split does not trim, so "a, b" yields "a" and " b".
                return val.Split(',');
            }
            set
            {
                string val = "";
                if (value != null)
                {
                    val = string.Join(",", value);
                }
                // Replaces the element's content with this text; null or an empty array stores an
                // empty string, which reads back as an empty array.
                m_node.SetValue(val);
            }
        }
    }
}
