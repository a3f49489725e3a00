using System;

namespace WebAccessMobileCommon.Util
{
    /// <summary>
    /// Tests on flag enumerations such as rights.
    /// </summary>
    public static class EnumHelper
    {
        /// <summary>
        /// True when value holds every flag of flags.
        /// </summary>
        public static bool HasAll<T>(T value, T flags) where T : struct, Enum
        {
            long wanted = Convert.ToInt64(flags);
            return (Convert.ToInt64(value) & wanted) == wanted;
        }
    }
}
