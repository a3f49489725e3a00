/*
 * Wraps a watermark configuration node, keeping the text as an attribute and the document-view
 * flag as an integer string.
 */
using System;
using System.Xml.XPath;


namespace Obnevio.WebAccessMobileConfig.Configurations
{
    public class WatermarkSettings : ConfigNode
    {
        public WatermarkSettings(XPathNavigator node) : base(node) { }

        public string WatermarkText
        {
            get
            {
                return this.GetAttribute("WatermarkText");
            }
            set
            {
                this.SetAttribute("WatermarkText", value);
            }
        }

        public bool EnabledInDocView
        {
            get
            {
                // Convert.ToInt32(true) gives 1, so only an attribute of "1" reads as true; a
                // missing or other value reads as false.
                return this.GetAttribute("EnabledInDocView") == Convert.ToInt32(true).ToString();
            }
            set
            {
                this.SetAttribute("EnabledInDocView", Convert.ToInt32(value).ToString());
            }
        }
    }
}
