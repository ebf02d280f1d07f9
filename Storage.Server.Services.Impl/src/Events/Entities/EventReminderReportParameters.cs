/*
 * Plain property bag holding an event's title, start time, optional end time, all-day flag, place
 * and comment for a reminder report.
 */
namespace Storage.Server.Services.Impl.Events.Entities
{
	using System;

	internal sealed class EventReminderReportParameters
	{
		public string Title { get; set; }
		public DateTime StartsAt { get; set; }
		public DateTime? EndsAt { get; set; }
		public bool IsAllDay { get; set; }
		public string Place { get; set; }
		public string Comment { get; set; }
	}
}
