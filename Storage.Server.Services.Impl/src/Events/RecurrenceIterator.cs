/*
 * Expands a recurring event into its occurrence times. Iterate converts the series start into
 * calendar-local time with ToLocal and walks candidate local dates according to detail.Type. Each
 * candidate at or after startDate and within the end bound goes to the callback after conversion
 * back with ToUtc. Count and GenerateDateList only supply a counting or collecting callback.
 * Occurrences before startDate still count against the series Count, so that limit applies to the
 * whole series rather than to the requested window.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Events;

namespace Storage.Server.Services.Impl.Events
{
    public static class RecurrenceIterator
    {
        /// <summary>
        /// Fallback for maxCount when the series defines no Count; Iterate stops once this many
        /// occurrences, including ones before startDate, have been produced.
        /// </summary>
        private const int MaxCount = 35600;
        public static readonly DateTime MaxDate = new DateTime(2100, 12, 31, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Passes includeEnd false, so an occurrence exactly on the end bound is not counted; only
        /// occurrences at or after startDate reach the counter.
        /// </summary>
        public static int Count(EventDetail detail, CalendarTimeZone ctz, DateTime startDate, DateTime endDate)
        {
            var cnt = 0;
            Iterate(detail, ctz, startDate, endDate, date => cnt++, false);
            return cnt;
        }

        /// <summary>
        /// Unlike Count, this keeps an occurrence that falls exactly on the end bound, and the list
        /// holds UTC times in generation order.
        /// </summary>
        public static List<DateTime> GenerateDateList(EventDetail detail, CalendarTimeZone ctz, DateTime startDate, DateTime endDate)
        {
            var series = new List<DateTime>();
            Iterate(detail, ctz, startDate, endDate, date => series.Add(date));
            return series;
        }

        public static void Iterate(EventDetail detail, CalendarTimeZone ctz, DateTime startDate, DateTime endDate, Action<DateTime> action, bool includeEnd = true)
        {
            ArgumentNullException.ThrowIfNull(detail, nameof(detail));
            ArgumentNullException.ThrowIfNull(detail.Recurring, "detail.Recurring");
            ArgumentNullException.ThrowIfNull(action, nameof(action));

            // All stepping happens in calendar-local time so day and month boundaries follow the
            // calendar's zone; each emitted value is converted back through ToUtc.
            var startDateLocal = ToLocal(detail.StartDate, ctz);
            var startTime = DateTime.SpecifyKind(startDateLocal, DateTimeKind.Unspecified);
            // Hour and minute are reused when later branches rebuild dates from year, month and
            // day, so those occurrences keep the series time of day.
            var hour = startTime.Hour;
            var minute = startTime.Minute;

            var interval = detail.Recurring.Interval ?? 1;
            var added = 0;

            var maxCount = detail.Recurring.Count ?? MaxCount;
            // The effective end is the earlier of the series end date and the requested endDate;
            // for example, a series ending March 10 queried up to March 31 stops at March 10.
            var maxEnd = detail.Recurring.EndDate != null && detail.Recurring.EndDate < endDate
                ? detail.Recurring.EndDate.Value
                : endDate;
            
            switch (detail.Type)
            {
                case EventRecurringType.EachDay:
                {
                    // With includeEnd true a candidate equal to maxEnd still runs; with false the
                    // bound is exclusive. Every loop below uses this same test.
                    while ((includeEnd && startTime <= maxEnd) || startTime < maxEnd)
                    {
                        if (startTime >= startDate)
                            action(ToUtc(startTime, ctz));
                        if (++added == maxCount)
                            break;
                        // Example: interval 2 from Monday 09:00 yields Monday, Wednesday and
                        // Friday, each at 09:00.
                        startTime = startTime.AddDays(interval);
                    }

                    break;
                }
                case EventRecurringType.EachWeek:
                {
                    // get week day
                    var dayOfWeek = detail.Recurring.DayOfWeek ?? (DaysOfWeek.Monday | DaysOfWeek.Tuesday | DaysOfWeek.Wednesday | DaysOfWeek.Thursday | DaysOfWeek.Friday);

                    while ((includeEnd && startTime <= maxEnd) || startTime < maxEnd)
                    {
                        var weekDayLocal = startTime.DayOfWeek;
                        // Every day is visited, but only days whose flag is set in the mask
                        // produce an occurrence and count toward maxCount.
                        if (weekDayLocal.Is(dayOfWeek))
                        {
                            if (startTime >= startDate)
                                action(ToUtc(startTime, ctz));
                            if (++added == maxCount)
                                break;
                        }

                        // Weeks run Sunday to Saturday: after Saturday the loop jumps (interval -
                        // 1) * 7 + 1 days, so interval 2 goes from Saturday to the Sunday eight
                        // days later, skipping a whole week.
                        startTime = weekDayLocal == DayOfWeek.Saturday
                            ? startTime.AddDays((interval - 1) * 7 + 1)
                            : startTime.AddDays(1);
                    }

                    break;
                }
                case EventRecurringType.EachMonth:
                {
                    // Nth-weekday-of-month rule, such as the second Monday, or with a negative
                    // WeekNumber a weekday counted from the end of the month.
                    if (detail.Recurring.WeekNumber != null && detail.Recurring.DayOfWeek != null)
                    {
                        var weekNumber = detail.Recurring.WeekNumber.Value;
                        var dayOfWeek = IndexDayOfWeek((DaysOfWeek)detail.Recurring.DayOfWeek);
                        int ix = 0;
                        while ((includeEnd && startTime <= maxEnd) || startTime < maxEnd)
                        {
                            var dayInMonth = DateTime.DaysInMonth(startTime.Year, startTime.Month);
                            int dayOfMonth;
                            if (weekNumber > 0)
                            {
                                var firstDayOfMonth = new DateTime(startTime.Year, startTime.Month, 1, 0, 0, 0, DateTimeKind.Utc);
                                var firstDayOfWeek = IndexDayOfWeek(firstDayOfMonth.DayOfWeek);
                                var adjustDay = dayOfWeek - firstDayOfWeek;
                                if (adjustDay < 0)
                                    adjustDay = 7 + adjustDay;
                                // Example: a month starting Wednesday (3) with target Monday (1)
                                // gives adjustDay -2, wrapped to 5, so week 2 lands on day 1 + 5 +
                                // 7 = 13.
                                dayOfMonth = 1 + adjustDay + 7 * (weekNumber - 1);
                            }
                            else
                            {
                                var lastDayOfMonth = new DateTime(startTime.Year, startTime.Month, dayInMonth, 0, 0, 0, DateTimeKind.Utc);
                                var lastDayOfWeek = IndexDayOfWeek(lastDayOfMonth.DayOfWeek);
                                var adjustDay = lastDayOfWeek - dayOfWeek;
                                if (adjustDay < 0)
                                    adjustDay = 7 + adjustDay;
                                // Counts back from the month end: a 31-day month ending Friday (5)
                                // with target Monday (1) gives adjustDay 4, so WeekNumber -1 lands
                                // on day 27 and -2 on day 20.
                                dayOfMonth = dayInMonth - adjustDay - 7 * (-weekNumber - 1);
                            }

                            // A computed day outside the month, such as a fifth Monday that the
                            // month lacks, skips that month without counting an occurrence.
                            if (dayOfMonth >= 1 && DateTime.DaysInMonth(startTime.Year, startTime.Month) >= dayOfMonth)
                            {
                                startTime = new DateTime(startTime.Year, startTime.Month, dayOfMonth, hour, minute, 0, DateTimeKind.Utc);
                                // The month's candidate passed the loop test, but the computed day
                                // within that month can still lie past maxEnd.
                                if (startTime > maxEnd)
                                    break;
                                if (startTime >= startDate)
                                    action(ToUtc(startTime, ctz));
                                if (++added == maxCount)
                                    break;
                            }

                            // The next month comes from the original local start plus interval *
                            // ix months rather than from the previous date, so only its year and
                            // month matter and no clamped day carries forward.
                            startTime = startDateLocal.AddMonths(interval * ++ix);
                        }

                        break;
                    }

                    int day;
                    bool check;

                    if (detail.Recurring.DayNumber != null)
                    {
                        day = (int)detail.Recurring.DayNumber;

                        // DayNumber must be in -31..31 and non-zero; any other value returns
                        // before producing a single occurrence.
                        check = !(day >= -31 && day <= 31 && day != 0);
                        if (check)
                            return;
                    }
                    else
                    {
                        // Without DayNumber the series repeats on the stored start date's day of
                        // month.
                        day = detail.StartDate.Day;
                    }

                    var ix2 = 0;
                    var fexit = false;
                    while ((includeEnd && startTime <= maxEnd) || startTime < maxEnd)
                    {
                        // fexit marks a month that lacks the target day; startTime is left
                        // unchanged only so the loop test keeps running, and nothing is emitted or
                        // counted for it.
                        if (!fexit)
                        {
                            if (startTime >= startDate)
                                action(ToUtc(startTime, ctz));
                            if (++added == maxCount)
                                break;
                        }

                        // The first emitted date is the series start itself; later months are
                        // stepped from the first of the start month, so a day-31 start is never
                        // clamped into a shorter month.
                        var firstDayOfMonth = new DateTime(startDateLocal.Year, startDateLocal.Month, 1, 0, 0, 0, DateTimeKind.Utc);
                        var nextDate = firstDayOfMonth.AddMonths(interval * ++ix2);
                        var daysInMonth = DateTime.DaysInMonth(nextDate.Year, nextDate.Month);

                        if (day < 1)
                        {
                            // Negative days count from the month end: -1 is the last day, and -2
                            // in a 29-day February gives 29 - 2 + 1 = 28.
                            startTime = new DateTime(nextDate.Year, nextDate.Month, daysInMonth + day + 1, hour, minute, 0, DateTimeKind.Utc);
                        }
                        else if (daysInMonth < day)
                        {
                            // Example: with day 31, February, April, June, September and November
                            // produce no occurrence.
                            fexit = true;
                        }
                        else
                        {
                            fexit = false;
                            // The configured day of month with the original time of day, which
                            // fits here since daysInMonth >= day.
                            startTime = new DateTime(nextDate.Year, nextDate.Month, day, hour, minute, 0, DateTimeKind.Utc);
                        }
                    }

                    break;
                }
                case EventRecurringType.EachYear:
                {
                    // By default the month and day come from the stored start date.
                    var day = detail.StartDate.Day;
                    var month = detail.StartDate.Month;

                    if (detail.Recurring.MonthNumber != null && detail.Recurring.DayNumber != null)
                    {
                        day = (int)detail.Recurring.DayNumber;
                        month = (int)detail.Recurring.MonthNumber;

                        // If the start month is already past MonthNumber, the walk begins on the
                        // first of that month in the following year, at midnight.
                        if (startTime.Month > (int)detail.Recurring.MonthNumber)
                            startTime = new DateTime(startTime.Year + 1, (int)detail.Recurring.MonthNumber, 1, 0, 0, 0, DateTimeKind.Utc);
                    }
                    else
                    {
                        startTime = DateTime.SpecifyKind(startDateLocal, DateTimeKind.Unspecified);
                    }

                    var dayOfWeek = 0;
                    if (detail.Recurring.DayOfWeek != null)
                    {
                        dayOfWeek = IndexDayOfWeek((DaysOfWeek)detail.Recurring.DayOfWeek);
                    }

                    // A missing DayOfWeek, or one that maps to -1 (not a single day), falls
                    // through to the fixed-date branch below.
                    if (detail.Recurring.DayOfWeek != null && dayOfWeek >= 0)
                    {
                        // ix holds the year being generated and advances by interval on each pass.
                        var ix = startTime.Year;
                        
                        while ((includeEnd && startTime <= maxEnd) || startTime < maxEnd)
                        {
                            var firstDayOfMonth = new DateTime(ix, startTime.Month, 1, 0, 0, 0, DateTimeKind.Utc);
                            var firstDayOfWeek = IndexDayOfWeek(firstDayOfMonth.DayOfWeek);

                            // First matching weekday of the month: a month starting Thursday (4)
                            // with target Tuesday (2) gives 1 + 2 - 4 = -1, wrapped to 6.
                            var dayOfMonth = 1 + dayOfWeek - firstDayOfWeek;
                            if (dayOfMonth < 1)
                                dayOfMonth = 7 + dayOfMonth;
                            // WeekNumber is the week ordinal within the month: value 3 adds two
                            // weeks to the first matching weekday.
                            if (detail.Recurring.WeekNumber > 1)
                                dayOfMonth = dayOfMonth + 7 * (detail.Recurring.WeekNumber.Value - 1);

                            startTime = new DateTime(ix, startTime.Month, dayOfMonth, hour, minute, 0, DateTimeKind.Utc);

                            // The built date can exceed maxEnd even though the previous candidate
                            // passed the loop test.
                            if (startTime > maxEnd)
                                break;
                            
                            if (startTime >= startDate)
                                action(ToUtc(startTime, ctz));
                            if (++added == maxCount)
                                break;
                            
                            ix += interval;
                        }
                    }
                    else
                    {
                        var ix = 0;
                        while ((includeEnd && startTime <= maxEnd) || startTime < maxEnd)
                        {
                            // The first occurrence emitted here is the starting candidate itself.
                            if (startTime >= startDate)
                                action(ToUtc(startTime, ctz));
                            if (++added == maxCount)
                                break;

                            if (day < 0)
                            {
                                var year = startDateLocal.Year + interval * ++ix;
                                var m = month;
                                var daysInMonth = DateTime.DaysInMonth(year, m);
                                // Negative days count back from the end of month m in year start +
                                // interval * ix; these dates are built at midnight rather than at
                                // the series hour and minute.
                                startTime = new DateTime(year, m, daysInMonth + day + 1, 0, 0, 0, DateTimeKind.Utc);
                            }
                            else
                            {
                                // AddYears is applied to the original start each time, so a
                                // February 29 start gives February 28 in common years and returns
                                // to February 29 in leap years.
                                startTime = startDateLocal.AddYears(interval * ++ix);
                            }
                        }
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Subtracts UtcOffsetMinutes, so an offset of -180 moves the time three hours later; when
        /// the zone has a summer offset and IsSummerTime reports true, one more hour is added.
        /// </summary>
        private static DateTime ToLocal(DateTime date, CalendarTimeZone ctz)
        {
            if (ctz == null)
                return date;
            if (ctz.HasSummerOffset && date.IsSummerTime())
                return date.AddMinutes(-ctz.UtcOffsetMinutes + 60);
            return date.AddMinutes(-ctz.UtcOffsetMinutes);
        }

        /// <summary>
        /// Reverses ToLocal: adds the offset back, removes the summer hour when it applies, and
        /// marks the result Utc. With no zone the value is only relabelled as Utc.
        /// </summary>
        private static DateTime ToUtc(DateTime date, CalendarTimeZone ctz)
        {
            if (ctz == null)
                return DateTime.SpecifyKind(date, DateTimeKind.Utc);
            if (ctz.HasSummerOffset && date.IsSummerTime())
                return DateTime.SpecifyKind(date.AddMinutes(ctz.UtcOffsetMinutes - 60), DateTimeKind.Utc);
            return DateTime.SpecifyKind(date.AddMinutes(ctz.UtcOffsetMinutes), DateTimeKind.Utc);
        }

        /// <summary>
        /// System.DayOfWeek numbers Sunday 0 through Saturday 6, the same scale as the flag mapping
        /// below, so results from both overloads can be subtracted from each other.
        /// </summary>
        private static int IndexDayOfWeek(DayOfWeek dayOfWeek)
        {
            return (int)dayOfWeek;
        }

        /// <summary>
        /// Only a single day flag maps into 0..6; combined or empty masks return -1, which the
        /// yearly branch treats as having no weekday rule.
        /// </summary>
        private static int IndexDayOfWeek(DaysOfWeek dayOfWeek)
        {
            return dayOfWeek switch
            {
                DaysOfWeek.Monday => 1,
                DaysOfWeek.Tuesday => 2,
                DaysOfWeek.Wednesday => 3,
                DaysOfWeek.Thursday => 4,
                DaysOfWeek.Friday => 5,
                DaysOfWeek.Saturday => 6,
                DaysOfWeek.Sunday => 0,
                _ => -1
            };
        }
    }
}
