/*
 * Recurrence settings: an optional date range, interval, day, week and month numbers, day of week
 * and occurrence count, plus a time of day.
 */
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Services.Events.Entities;

public sealed class EventRecurringDataModel
{
	public EventRecurringDataModel()
	{
		// Hours starts at 12 while Minutes and Seconds start at 0, so a new instance means
		// 12:00:00.
		Hours = 12;
	}

	public long Id { get; set; }

	public DateTime? StartDate { get; set; }

	public DateTime? EndDate { get; set; }

	public int? Interval { get; set; }

	public int Hours { get; set; }

	public int Minutes { get; set; }

	public int Seconds { get; set; }

	public int? DayNumber { get; set; }

	public int? MonthNumber { get; set; }

	public int? WeekNumber { get; set; }

	public DaysOfWeek? DayOfWeek { get; set; }

	public int? Count { get; set; }
}
