/*
 * A serializable pair of a trustee attribute collection and a string-to-string attribute
 * dictionary, exposed as public fields.
 */
using Obnevio.RepositoryAccess;
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.AccessControl;

namespace Obnevio.WebAccessMobileCommon.UserSettings
{
    [Serializable]
    public class TrusteeAttributeCache
    {
        public TrusteeAttributeCollection trusteeAttrObj;
        public Dictionary<string, string> cachedAttributes;
    }
}
