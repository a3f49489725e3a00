using Obnevio.RepositoryAccess;

namespace Obnevio.WebAccessMobileCommon.Interfaces
{
    /// <summary>
    /// Flat tag summary for listing; carries only the watermark text, not its geometry.
    /// </summary>
    public class TagDefinition
    {
        /// <summary>
        /// id
        /// </summary>
        public int id;
        /// <summary>
        /// tag name
        /// </summary>
        public string name;
        /// <summary>
        /// description
        /// </summary>
        public string description;
        /// <summary>
        /// Is it secure
        /// </summary>
        public bool isSecure;
        /// <summary>
        /// watermark
        /// </summary>
        public string watermark;

        /// <summary>
        /// The constructor                                                               
        /// </summary>
        public TagDefinition(){ }

        /// <summary>
        /// The constructor                                                               
        /// </summary>
        /// <param name="tag">The tag info to get information from</param>
        public TagDefinition(TagInfo tag)
        {
            id = tag.Id;
            name = tag.Name;
            description = tag.Description;
            isSecure = tag.IsSecure;
            watermark = tag.WatermarkText;
        }

        /// <summary>
        /// The constructor used when working with assigned tags                                                              
        /// </summary>
        /// <param name="tag">The tag info to get information from</param>
        public TagDefinition(AssignedTag tag)
        {
            id = tag.TagId;
            name = tag.TagName;
            isSecure = tag.IsSecure;
            
        }
    }
}
