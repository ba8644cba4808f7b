using System;
using System.Globalization;

namespace WarpSentinel.Core
{
    /// <summary>
    /// A timeline moment is Unix milliseconds; everything is shown in local time, formatted with the invariant culture.
    /// </summary>
    public static class TimeText
    {
        /// <summary>
        /// 86,400,000 ms is 24 × 60 × 60 × 1000, one day.
        /// </summary>
        public const long DayMs = 86400000;

        public static long NowMs() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

        /// <summary>Unix milliseconds of a DateTime; an unspecified kind is taken as local time.</summary>
        public static long ToMs(DateTime d)
        {
            if (d.Kind == DateTimeKind.Unspecified) d = DateTime.SpecifyKind(d, DateTimeKind.Local);
            return new DateTimeOffset(d).ToUnixTimeMilliseconds();
        }

        /// <summary>Null for an empty FILETIME (the year 1601).</summary>
        public static long? FileTimeMs(DateTime utc) { return utc.Year > 1601 ? (long?)ToMs(utc) : null; }

        public static DateTime Local(long ms) { return DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime; }

        public static string Full(long? ms)
        {
            return ms == null ? "" : Local(ms.Value).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>Time of day for a moment of the given day; day, month and time for another day.</summary>
        public static string Short(long? ms, DateTime todayLocal)
        {
            if (ms == null) return "?";
            var d = Local(ms.Value);
            // Both sides are compared as local dates, so todayLocal is expected to be a local
            // time.
            return d.Date == todayLocal.Date ? d.ToString("HH:mm", CultureInfo.InvariantCulture) : d.ToString("dd.MM HH:mm", CultureInfo.InvariantCulture);
        }

        public static string Short(long? ms) { return Short(ms, DateTime.Now); }

        /// <summary>How long before the scan the moment is (under two hours counted in minutes).</summary>
        public static string BeforeScan(long ms, long scanStartMs)
        {
            // Floor rounds toward negative infinity, so a moment 30 s after the scan start gives
            // -1 and counts as during the scan. A moment 150 minutes before gives m = 150, shown
            // as "2 h".
            long m = (long)Math.Floor((scanStartMs - ms) / 60000.0);
            if (m < 0) return "w trakcie skanu";              // after the scan began
            if (m < 1) return "tuż przed skanem";
            if (m < 120) return m.ToString(CultureInfo.InvariantCulture) + " min przed skanem";
            return ((long)Math.Floor(m / 60.0)).ToString(CultureInfo.InvariantCulture) + " h przed skanem";
        }

        public static long? Max(long? a, long? b)
        {
            if (a == null) return b;
            if (b == null) return a;
            // On equal values a is returned.
            return a.Value < b.Value ? b : a;
        }

        /// <summary>Time since boot, e.g. "12 h 5 min" or "3 dni 4 h".</summary>
        public static string Uptime(TimeSpan up)
        {
            // Whole days come from TotalDays and Hours is the 0–23 remainder, so 49.5 h gives "2
            // dni 1 h".
            if (up.TotalDays >= 1)
                return string.Format(CultureInfo.InvariantCulture, "{0} dni {1} h", (int)Math.Floor(up.TotalDays), up.Hours);
            return string.Format(CultureInfo.InvariantCulture, "{0} h {1} min", (int)Math.Floor(up.TotalHours), up.Minutes);
        }
    }
}
