using System;

namespace WebAccessMobileCommon.Metadata
{
    /// <summary>
    /// One key and value of a property collection, such as a language and the name shown in it.
    /// </summary>
    [Serializable]
    public class WAPropertyPair
    {
        public string key;
        public string value;
    }
}
