/*
 * Holds calendar ids, optional start and end dates, and an optional CalendarStatus.
 */
using Storage.Server.Contracts.Entities.Calendar;

namespace Storage.Server.Controllers.Controllers.Entities;

public sealed class CalendarRequestData
{
	public long[] Ids { get; set; }

	public DateTime? StartDate { get; set; }

	public DateTime? EndDate { get; set; }

    public CalendarStatus? Status { get; set; }
}
