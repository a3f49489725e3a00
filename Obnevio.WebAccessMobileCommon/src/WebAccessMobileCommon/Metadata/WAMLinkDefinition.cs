using System;
using Obnevio.RepositoryAccess;

namespace WebAccessMobileCommon.Metadata
{
    /// <summary>
    /// A kind of link between entries that the repository defines.
    /// </summary>
    public class WAMLinkDefinition
    {
        public WAMLinkDefinition(EntryLinkTypeInfo linkType)
        {
            LinkType = linkType;
        }

        public EntryLinkTypeInfo LinkType { get; private set; }
    }
}
