// Stands in for the repository session's locale (Obnevio.RepositoryAccess.SessionLocale): the culture and
// time zone a session formats dates with. The repository keeps times in UTC.
using System;
using System.Globalization;

namespace Obnevio.RepositoryAccess
{
    public interface ISessionLocale
    {
        string CalendarType { get; }
        string LocaleName { get; }
        string TimeZoneId { get; }
        DateTime ToLocalTime(DateTime time);
    }

    public class SessionLocale : ISessionLocale
    {
        public SessionLocale() : this(CultureInfo.CurrentCulture, TimeZoneInfo.Local) { }

        public SessionLocale(CultureInfo culture, TimeZoneInfo timeZone)
        {
            Culture = culture;
            TimeZone = timeZone;
        }

        public CultureInfo Culture { get; set; }
        public TimeZoneInfo TimeZone { get; set; }

        public string CalendarType => Culture.Calendar.GetType().Name.Replace("Calendar", "");
        public string LocaleName => Culture.Name;
        public string TimeZoneId => TimeZone.Id;

        public string ShortDatePattern => Culture.DateTimeFormat.ShortDatePattern;
        public string ShortTimePattern => Culture.DateTimeFormat.ShortTimePattern;

        /// <summary>Converts a repository (UTC) time to the session's time zone.</summary>
        public DateTime ToLocalTime(DateTime time)
        {
            if (time.Kind == DateTimeKind.Local) return time;
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(time, DateTimeKind.Utc), TimeZone);
        }

        public DateTime ToLocalTime(object time) => ToLocalTime(Convert.ToDateTime(time, Culture));

        public string FormatCustom(DateTime time, string pattern) => time.ToString(pattern, Culture);
    }
}
