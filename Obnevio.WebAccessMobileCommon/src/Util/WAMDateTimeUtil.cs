using System;
using Obnevio.RepositoryAccess;

namespace Obnevio.WebAccessMobileCommon.Util
{
    /// <summary>
    /// Shows repository times (kept in UTC) in the time zone and culture of the user's session.
    /// </summary>
    public static class WAMDateTimeUtil
    {
        /// <summary>
        /// The time in the session's zone as short date and long time (the "G" pattern).
        /// </summary>
        public static string GetShortDateLongTimeString(DateTime time, SessionLocale locale)
        {
            return GetString(time, "G", locale);
        }

        /// <summary>
        /// The time in the session's zone, in the given .NET date pattern ("G" when none is given).
        /// </summary>
        public static string GetString(DateTime time, string format, SessionLocale locale)
        {
            return locale.FormatCustom(locale.ToLocalTime(time), string.IsNullOrEmpty(format) ? "G" : format);
        }
    }
}
