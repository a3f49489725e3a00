/*
 * Provides the document sync poll period, stored as the text of a PollPeriod child element.
 */
using System.Xml.XPath;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    public class DocumentSyncSettings : ConfigNode
    {
        public DocumentSyncSettings(XPathNavigator node) : base(node) { }

        /// <summary>
        /// Get-or-append helper: a missing child is created with the default text, so reading
        /// PollPeriod writes &lt;PollPeriod&gt;60&lt;/PollPeriod&gt; when the element is absent.
        /// </summary>
        private XPathNavigator ChildNode(string name, string defaultValue)
        {
            XPathNavigator node = m_node.Clone();
            if (node.MoveToChild(name, ""))
            {
                return node;
            }
            else
            {
                node.AppendChild(string.Format("<{0}>{1}</{0}>", name, defaultValue));
                if (node.MoveToChild(name, ""))
                {
                    return node;
                }
            }

            return null;
        }

        public int PollPeriod
        {
            get
            {
                // ValueAsInt throws if the element text is not an integer.
                return ChildNode("PollPeriod", "60").ValueAsInt;
            }
            set
            {
                ChildNode("PollPeriod", "60").SetTypedValue(value);
            }
        }
    }
}
