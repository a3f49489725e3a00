/*
 * Wraps one XML element, reached through an XPathNavigator, as a block-device entry whose DeviceID
 * attribute is read and written through the base class helpers.
 */
using System.Xml.XPath;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    public class BlockDeviceConfigurationMobile : ConfigNode
    {
        #region Nested Config Node
        public BlockDeviceConfigurationMobile(XPathNavigator node) : base(node)
        { }
        #endregion
        
        public string DeviceID
        {
            get { return GetAttribute("DeviceID"); }
            set { SetAttribute("DeviceID", value); }
        }

        /// <summary>
        /// Deletes the node.
        /// </summary>
        public void RemoveBlockDevice()
        {
            // DeleteSelf removes the element together with its subtree.
            m_node.DeleteSelf();
        }
    }
}
