/*
 * Serializable holder for a dictionary from integer keys to EntryInfo objects, which starts empty
 * and can be replaced whole through NewDoc.
 */
using Obnevio.RepositoryAccess;
using System;
using System.Collections.Generic;

namespace Obnevio.WebAccessMobile.ImportAppendImage
{
    [Serializable]
    public class NewDocCache
    {
        public Dictionary<int, EntryInfo> NewDoc
        {
            get { return cache; }
            set { cache = value; }
        }

        private Dictionary<int, EntryInfo> cache = new Dictionary<int, EntryInfo>();
    }
}
