using System;

namespace WebAccessMobileCommon.Metadata
{
    /// <summary>
    /// The extended properties of a tag, template or field: its display names by language.
    /// </summary>
    [Serializable]
    public class WAPropertyCollection
    {
        public WAPropertyPair[] languages;
    }
}
