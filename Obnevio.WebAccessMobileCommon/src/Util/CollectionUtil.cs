using System;
using System.Collections.Generic;
using System.Globalization;

namespace Obnevio.WebAccessMobileCommon.Util
{
    /// <summary>
    /// Typed reads from the dictionaries that the JSON deserializer returns.
    /// </summary>
    public static class CollectionUtil
    {
        /// <summary>
        /// Reads a value as text (numbers and booleans in their invariant form); null when the key
        /// is missing or the value is null.
        /// </summary>
        public static bool TryGetValue(IDictionary<string, object> dictionary, string key, out string value)
        {
            object raw;
            value = dictionary != null && dictionary.TryGetValue(key, out raw) && raw != null
                ? Convert.ToString(raw, CultureInfo.InvariantCulture)
                : null;
            return value != null;
        }

        /// <summary>
        /// Reads a nested JSON object; null when the key is missing or the value is not an object.
        /// </summary>
        public static bool TryGetValue(IDictionary<string, object> dictionary, string key, out Dictionary<string, object> value)
        {
            object raw;
            value = dictionary != null && dictionary.TryGetValue(key, out raw) ? raw as Dictionary<string, object> : null;
            return value != null;
        }
    }
}
