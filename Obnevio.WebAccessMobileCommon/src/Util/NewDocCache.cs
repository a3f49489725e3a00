/*
 * Keeps a replaceable map from integer keys to DocumentInfo objects; the property setter swaps the
 * whole map.
 */
using Obnevio.RepositoryAccess;
using System.Collections.Generic;

namespace Obnevio.WebAccessMobileCommon.Util
{
    public class NewDocCache
    {
        public Dictionary<int, DocumentInfo> NewDoc 
        {
            get { return cache; }
            set { cache = value; }
        }

        private Dictionary<int, DocumentInfo> cache = new Dictionary<int, DocumentInfo>();
    }
}
