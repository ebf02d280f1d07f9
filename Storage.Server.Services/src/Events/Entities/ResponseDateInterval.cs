/*
 * Mutable interval result: a required start, optional end and duration, an interval count, two
 * flags, a list of events and exception details.
 */
using Storage.Server.Contracts.Events;

namespace Storage.Server.Services.Events.Entities;

public sealed class ResponseDateInterval
{
    public DateTime StartDate { get; set; }

    public DateTime? EndDate { get; set; }

    public TimeSpan? Diff { get; set; }

    public int IntervalCount { get; set; }

    public bool AddException { get; set; }

    public bool HasEndDate { get; set; }

    public List<Event> Events { get; set; }

    public EventDetail ExceptionDetails { get; set; }
}
