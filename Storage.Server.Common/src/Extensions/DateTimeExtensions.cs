using System;

namespace Storage.Server.Common.Extensions
{
    /// <summary>
    /// Date and time helpers.
    /// </summary>
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Seconds since 1970-01-01 UTC; a time of unspecified kind is taken as UTC.
        /// </summary>
        public static long ToUnixTime(this DateTime dateTime)
        {
            DateTime utc = dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime() : DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
            return new DateTimeOffset(utc).ToUnixTimeSeconds();
        }

        /// <summary>
        /// True when the moment falls in European summer time: from 01:00 UTC of the last Sunday of
        /// March to 01:00 UTC of the last Sunday of October. The time is read as UTC.
        /// </summary>
        public static bool IsSummerTime(this DateTime dateTime)
        {
            DateTime start = LastSunday(dateTime.Year, 3).AddHours(1);
            DateTime end = LastSunday(dateTime.Year, 10).AddHours(1);
            DateTime value = DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified);
            return value >= start && value < end;
        }

        /// <summary>
        /// True when the interval [start, end) and the interval [otherStart, otherEnd) share a
        /// moment. A missing end is open; a missing other start is the earliest time. An empty
        /// interval (start equal to end) counts as the single moment it marks.
        /// </summary>
        public static bool IsIntersectIntervalDates(this DateTime start, DateTime? end, DateTime? otherStart, DateTime? otherEnd)
        {
            DateTime firstEnd = end ?? DateTime.MaxValue;
            DateTime secondStart = otherStart ?? DateTime.MinValue;
            DateTime secondEnd = otherEnd ?? DateTime.MaxValue;

            if (start == firstEnd)
                return secondStart <= start && start <= secondEnd;

            if (secondStart == secondEnd)
                return start <= secondStart && secondStart <= firstEnd;

            return start < secondEnd && secondStart < firstEnd;
        }

        /// <summary>
        /// <see cref="IsIntersectIntervalDates(DateTime, DateTime?, DateTime?, DateTime?)"/> with a
        /// start that may be missing (the earliest time).
        /// </summary>
        public static bool IsIntersectIntervalDates(this DateTime? start, DateTime? end, DateTime? otherStart, DateTime? otherEnd)
        {
            return (start ?? DateTime.MinValue).IsIntersectIntervalDates(end, otherStart, otherEnd);
        }

        private static DateTime LastSunday(int year, int month)
        {
            var last = new DateTime(year, month, DateTime.DaysInMonth(year, month));
            return last.AddDays(-(int)last.DayOfWeek);
        }
    }
}
