using System.Xml.XPath;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    /// <summary>
    /// Idle timeout values are stored as child elements; missing ones are created with their
    /// defaults when first read or written.
    /// </summary>
    public class IdleTimeoutOptions : ConfigNode
    {
        #region Nested node instantiation
        /// <summary>
        /// Creates an idle timeout options configuration node object based on the provided xpath navigator who is pointed to (positioned on) the idle timeout options node
        /// </summary>
        /// <param name="node"></param>
        public IdleTimeoutOptions(XPathNavigator node) : base(node)
        {

        }

        /// <summary>
        /// Returns the named child, creating it with the default text when absent, so even a read
        /// can add an element.
        /// </summary>
        private new XPathNavigator ChildNode(string name, string defaultValue)
        {
            XPathNavigator xParent = m_node.Clone();

            // Check if child node exists
            if (xParent.MoveToChild(name, ""))
            {
                return xParent;
            }

            // Create new child node
            xParent.AppendChild(string.Format("<{0}>{1}</{0}>", name, defaultValue));
            if (xParent.MoveToChild(name, ""))
            {
                return xParent;
            }

            // Something went wrong with getting or creating the child node,
            // return null
            return null;
        }
        #endregion

        public bool HasIdleTimeout
        { 
            get
            {
                return ChildNode("HasIdleTimeout", "false").ValueAsBoolean;
            }
            set
            {
                ChildNode("HasIdleTimeout", "false").SetTypedValue(value);
            }
        }

        public int IdleTimeout
        {
            get
            {
                // A new node is seeded with "20"; ValueAsInt throws if the stored text is not an
                // integer.
                return ChildNode("IdleTimeout", "20").ValueAsInt;
            }
            set
            {
                ChildNode("IdleTimeout", "20").SetTypedValue(value);
            }
        }
    }
}
