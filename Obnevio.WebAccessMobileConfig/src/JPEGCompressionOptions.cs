using System.Xml.XPath;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    /// <summary>
    /// JPEG options are stored as child elements and created with defaults on first access.
    /// </summary>
    public class JPEGCompressionOptions : ConfigNode
    {
        #region Nested node instantiation
        /// <summary>
        /// Creates a JPEG compression options configuration node object based on the provided xpath navigator who is pointed to (positioned on) the JPEG compression options node
        /// </summary>
        /// <param name="node"></param>
        public JPEGCompressionOptions(XPathNavigator node) : base(node)
        {

        }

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

        public bool UseForColorImports
        {
            get
            {
                return ChildNode("UseForColorImports", "false").ValueAsBoolean;
            }
            set
            {
                ChildNode("UseForColorImports", "false").SetTypedValue(value);
            }
        }

        public int QualityPercent
        {
            get
            {
                // A new node is seeded with "75". The setter does not check the range, so any
                // integer can be stored.
                return ChildNode("QualityPercent", "75").ValueAsInt;
            }
            set
            {
                ChildNode("QualityPercent", "75").SetTypedValue(value);
            }
        }
    }
}
