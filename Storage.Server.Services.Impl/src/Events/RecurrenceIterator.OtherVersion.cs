/*
 * Expands a recurring event into its occurrence dates and hands each one to a callback in UTC.
 * Iterate shifts the event start into the calendar's local wall time. It takes stop as the earlier
 * of the window end and the rule's end date. It then steps by day, week, month or year according
 * to detail.Type, rebuilding each date at the event's hour and minute. Every occurrence since the
 * event start counts against the rule's limit, but the callback gets only those at or after
 * startDate. Count excludes an occurrence exactly at stop, while GenerateDateList includes it.
 */
namespace Storage.Server.Services.Impl.Events
{
	using System;
	using System.Collections.Generic;

	using Contracts.Entities;
	using Contracts.Entities.Calendar;
	using Contracts.Events;
	using Common.Extensions;

	public static class RecurrenceIterator
	{
		/// <summary>
		/// Occurrence cap used when the rule gives no Count, so an open-ended rule still ends.
		/// </summary>
		private const int MaxCount = 35600;
		public static readonly DateTime MaxDate = new DateTime(2100, 12, 31, 00, 00, 00, DateTimeKind.Utc);

		public static int Count(EventDetail detail, CalendarTimeZone ctz, DateTime startDate, DateTime endDate)
		{
			var cnt = 0;
			Iterate(detail, ctz, startDate, endDate, _ => cnt++, false);

			return cnt;
		}

		public static List<DateTime> GenerateDateList(EventDetail detail, CalendarTimeZone ctz, DateTime startDate, DateTime endDate)
		{
			var series = new List<DateTime>();
			Iterate(detail, ctz, startDate, endDate, date => series.Add(date), true);
			return series;
		}

		/// <param name="action">Даты обходятся в UTC</param>
		public static void Iterate(EventDetail detail, CalendarTimeZone ctz, DateTime startDate, DateTime endDate, Action<DateTime> action, 
			bool includeEnd = true)
		{
			ArgumentNullException.ThrowIfNull(detail, nameof(detail));
			ArgumentNullException.ThrowIfNull(detail.Recurring, nameof(detail.Recurring));
			ArgumentNullException.ThrowIfNull(action, nameof(action));
			// Iteration runs in local wall time with Kind Unspecified; hour and minute are kept so
			// the month and year branches can rebuild dates at the event's time of day.
			var eventStartDate = ToLocal(detail.StartDate, ctz);
			var start = DateTime.SpecifyKind(eventStartDate, DateTimeKind.Unspecified);
			var hour = start.Hour; var minute = start.Minute;

			var interval = detail.Recurring.Interval ?? 1;
			var count = 0;
			// count starts at the event start, not at startDate, so Recurring.Count limits the
			// whole series, including occurrences before the window.
			var maxCount = detail.Recurring.Count ?? MaxCount;
			// Example: rule end 10 March and window end 31 March give stop 10 March; a null rule
			// end leaves stop at endDate.
			var stop = detail.Recurring.EndDate is null || detail.Recurring.EndDate.Value >= endDate 
				? endDate
				: detail.Recurring.EndDate.Value;
			
			switch (detail.Type)
			{
				case EventRecurringType.Day:
					// Parsed as (includeEnd && start <= stop) || start < stop, so includeEnd only
					// decides whether a date equal to stop is emitted.
					while (includeEnd && start <= stop || start < stop)
					{
						if (start >= startDate)
							action(ToUtc(start, ctz));

						count++;
						if (count == maxCount)
							break;

						start = start.AddDays(interval);
					}
					break;
				case EventRecurringType.Week:
					// Without a DayOfWeek mask the week rule falls back to Monday through Friday.
					var dayOfWeek = detail.Recurring.DayOfWeek ?? DaysOfWeek.Mon | DaysOfWeek.Tue | DaysOfWeek.Wed | DaysOfWeek.Thu | DaysOfWeek.Fri;
					while (includeEnd && start <= stop || start < stop)
					{
						var dw = start.DayOfWeek;
						if (dw.Is(dayOfWeek))
						{
							if (start >= startDate)
								action(ToUtc(start, ctz));

							count++;
							if (count == maxCount)
								break;
						}
						
						// Weeks run Sunday to Saturday; after Saturday the walk jumps over
						// interval-1 whole weeks, e.g. interval 2 adds 8 days, landing on the
						// Sunday a week later.
						start = dw == DayOfWeek.Saturday ? start.AddDays((interval - 1) * 7 + 1) : start.AddDays(1);
					}
					break;
				case EventRecurringType.Month:
					// Nth-weekday rule: a positive WeekNumber counts weeks from the first of the
					// month, a negative one counts back from the last day.
					if (detail.Recurring.WeekNumber != null && detail.Recurring.DayOfWeek != null)
					{
						var allWeeks = detail.Recurring.WeekNumber.Value;
						var weekDay = IndexDayOfWeek(detail.Recurring.DayOfWeek.Value);
						var monthCounterForWeekDay = 0;
						while (includeEnd && start <= stop || start < stop)
						{
							int day;
							var daysInMonth = DateTime.DaysInMonth(start.Year, start.Month);

							if (allWeeks > 0)
							{
								var firstDay = new DateTime(start.Year, start.Month, 1, 0, 0, 0, DateTimeKind.Utc);
								var firstDayOfMonthDayOfWeek = IndexDayOfWeek(firstDay.DayOfWeek);
								var shift = weekDay - firstDayOfMonthDayOfWeek;
								if (shift < 0)
									shift += 7;
								// Example: the month starts on Wednesday (3) and Monday (1) is
								// wanted, so shift is -2+7=5, the first Monday is day 6, and
								// WeekNumber 2 gives day 13.
								day = 1 + shift + (7 * (allWeeks - 1));
							}
							else //(allWeeks < 0)
							{
								var lastDay = new DateTime(start.Year, start.Month, daysInMonth, 0, 0, 0, DateTimeKind.Utc);
								var lastDayOfMonthDayOfWeek = IndexDayOfWeek(lastDay.DayOfWeek);
								var shift = lastDayOfMonthDayOfWeek - weekDay;
								if (shift < 0)
									shift += 7;
								// Example: a 31-day month ends on Tuesday (2) and Friday (5) is
								// wanted, so shift is -3+7=4 and the last Friday is day 27.
								day = daysInMonth - shift - (7 * ((-allWeeks) - 1));
							}

							// A day outside the month, such as a fifth Monday in a month that has
							// four, passes that month without counting it.
							var cond = day >= 1 && DateTime.DaysInMonth(start.Year, start.Month) >= day;
							if (cond)
							{
								start = new DateTime(start.Year, start.Month, day, hour, minute, 0, DateTimeKind.Utc);
								if (start > stop)
									break;
								if (start >= startDate)
									action(ToUtc(start, ctz));

								count++;
								if (count == maxCount)
									break;
							}

							// The next month is always derived from the original start, so the
							// month index advances by interval on each pass whatever day was
							// chosen.
							start = eventStartDate.AddMonths(interval * ++monthCounterForWeekDay);
						}
					}
					else
					{
						// A negative DayNumber counts from the month end: -1 is the last day.
						var allDays = detail.Recurring.DayNumber ?? detail.StartDate.Day;
						if (allDays < -31 || allDays > 31 || allDays == 0) //the absolute value cannot be higher than 31.
							return;

						var monthCounter = 0;
						// skip marks a month too short for allDays, e.g. day 31 in April; start
						// stays unchanged there, so that month emits nothing.
						var skip = false;
						while (includeEnd && start <= stop || start < stop)
						{
							if (!skip)
							{
								if (start >= startDate)
									action(ToUtc(start, ctz));

								count++;
								if (count == maxCount)
									break;
							}
							
							// Built from the first of the start month, so AddMonths never has to
							// clamp a day.
							var month = new DateTime(eventStartDate.Year, eventStartDate.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(interval * ++monthCounter);
							var daysInMonth = DateTime.DaysInMonth(month.Year, month.Month);
							
							// Example: allDays -1 in a 29-day February gives day 29+(-1)+1 = 29.
							if (allDays < 1)
								start = new DateTime(month.Year, month.Month, daysInMonth + allDays + 1, hour, minute, 0, DateTimeKind.Utc);
							else if (daysInMonth < allDays)
								skip = true;
							else
							{
								skip = false;
								start = new DateTime(month.Year, month.Month, allDays, hour, minute, 0, DateTimeKind.Utc);
							}
								
						}
					}
					break;
				case EventRecurringType.Year:
					var dayNumber = detail.StartDate.Day;
					var monthNumber = detail.StartDate.Month;
					if (detail.Recurring.MonthNumber != null && detail.Recurring.DayNumber != null)
					{
						dayNumber = detail.Recurring.DayNumber.Value;
						monthNumber = detail.Recurring.MonthNumber.Value;

						// If the event starts after the rule's month, the first candidate moves to
						// that month of the next year.
						if (start.Month > detail.Recurring.MonthNumber.Value)
							start = new DateTime(start.Year + 1, detail.Recurring.MonthNumber.Value, 01, 00, 00, 00, DateTimeKind.Utc);
					}
					else
						start = DateTime.SpecifyKind(eventStartDate, DateTimeKind.Unspecified);

					// weekDay1 uses Sunday=0 to Saturday=6; a mask with several days maps to -1
					// and falls through to the fixed-date branch.
					var weekDay1 = 0;
					if (detail.Recurring.DayOfWeek != null)
						weekDay1 = IndexDayOfWeek(detail.Recurring.DayOfWeek.Value);

					if (detail.Recurring.DayOfWeek != null && weekDay1 >= 0)
					{
						var year = start.Year;
						while (includeEnd && start <= stop || start < stop)
						{
							var firstDay = new DateTime(year, start.Month, 1, 0, 0, 0, DateTimeKind.Utc);
							var firstDayOfMonthDayOfWeek = IndexDayOfWeek(firstDay.DayOfWeek);
							// shift is the 1-based day of the first wanted weekday; e.g. a month
							// starting Thursday (4) with Monday (1) wanted gives -2+7 = day 5, and
							// WeekNumber 3 adds 14 for day 19.
							var shift = weekDay1 - firstDayOfMonthDayOfWeek + 1;
							if (shift < 1)
								shift += 7;
							if (detail.Recurring.WeekNumber > 1)
								shift += (7 * (detail.Recurring.WeekNumber.Value - 1));

							start = new DateTime(year, start.Month, shift, hour, minute, 00, DateTimeKind.Utc);
							if (start > stop)
								break;

							if (start >= startDate)
								action(ToUtc(start, ctz));

							count++;
							if (count == maxCount)
								break;

							year += interval;
						}
					}
					else
					{
						var yearCounter = 0;
						while (includeEnd && start <= stop || start < stop)
						{
							if (start >= startDate)
								action(ToUtc(start, ctz));

							count++;
							if (count == maxCount)
								break;

							// A negative day counts back from the end of the event's month in each
							// stepped year.
							if (dayNumber < 0) //>=minus 31
							{
								var year = eventStartDate.Year + (interval * ++yearCounter);
								var month = eventStartDate.Month;
								var daysInMonth = DateTime.DaysInMonth(year, month);
								start = new DateTime(year, month, daysInMonth + dayNumber + 1, 0, 0, 0, DateTimeKind.Utc);
							}
							else
								start = eventStartDate.AddYears(interval * ++yearCounter);
						}
					}
					break;
				default:
					return;
			}
		}

		/// <summary>
		/// ToLocal and ToUtc shift in opposite directions by UtcOffsetMinutes, with one hour less
		/// when the zone has summer time and the date falls in it.
		/// </summary>
		private static DateTime ToLocal(DateTime date, CalendarTimeZone ctz)
		{
			if(ctz is null) return date;

			if (ctz.HasSummerOffset && date.IsSummerTime())
				return date.AddMinutes(-ctz.UtcOffsetMinutes + 60);
			
			return date.AddMinutes(-ctz.UtcOffsetMinutes);
		}

		private static DateTime ToUtc(DateTime date, CalendarTimeZone ctz)
		{
			if(ctz is null) return DateTime.SpecifyKind(date, DateTimeKind.Utc);
			
			if (ctz.HasSummerOffset && date.IsSummerTime())
				return DateTime.SpecifyKind(date.AddMinutes(ctz.UtcOffsetMinutes - 60), DateTimeKind.Utc);
			
			return DateTime.SpecifyKind(date.AddMinutes(ctz.UtcOffsetMinutes), DateTimeKind.Utc);
		}

		/// <summary>
		/// DayOfWeek numbering already has Sunday as 0, matching the flag mapping below.
		/// </summary>
		private static int IndexDayOfWeek(DayOfWeek dayOfWeek) => (int)dayOfWeek;

		/// <summary>
		/// Only a single flag maps to an index; combined or empty masks give -1.
		/// </summary>
		private static int IndexDayOfWeek(DaysOfWeek dayOfWeek) 
			=> dayOfWeek switch { DaysOfWeek.Mon => 1,
								DaysOfWeek.Tue => 2,
								DaysOfWeek.Wed => 3,
								DaysOfWeek.Thu => 4,
								DaysOfWeek.Fri => 5,
								DaysOfWeek.Sat => 6,
								DaysOfWeek.Sun => 0,
								_              => -1 };
	}
}
