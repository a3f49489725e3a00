using System.Xml.XPath;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    /// <summary>
    /// Represents the xml node that stores Obnevio WAM additional file share settings.
    /// </summary>
    public class FileShareSettings : ConfigNode
    {
        #region Nested node instantiation
        /// <summary>
        /// Creates a file share settings configuration node object based on the provided xpath navigator who is pointed to (positioned on) the file share settings node
        /// </summary>
        /// <param name="node"></param>
        public FileShareSettings(XPathNavigator node) : base(node)
        {

        }

        /// <summary>
        /// Hides the base ChildNode and returns the named child, creating it with the default text
        /// when it is absent, so a get can add an element.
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

        /// <summary>
        /// Represents if file sharing is enabled or disabled.
        /// </summary>
        public bool Enabled
        {
            get
            {
                // A new node is seeded with "false" so ValueAsBoolean has a value to parse on
                // first read.
                return ChildNode("Enabled", "false").ValueAsBoolean;
            }
            set
            {
                ChildNode("Enabled", "false").SetTypedValue(value);
            }
        }
        /// <summary>
        /// Store the LFA's API endpoint.
        /// </summary>
        public string FileShareEndpoint
        {
            get
            {
                // A new endpoint node starts empty.
                return ChildNode("FileShareEndpoint", "").Value;
            }
            set
            {
                ChildNode("FileShareEndpoint", "").SetTypedValue(value);
            }
        }
        /// <summary>
        /// Store the email that will be use when sending file share url via email.
        /// </summary>
        public string FileShareSenderEmail
        {
            get
            {
                return ChildNode("FileShareSenderEmail", "").Value;
            }
            set
            {
                ChildNode("FileShareSenderEmail", "").SetTypedValue(value);
            }
        }
    }
}
