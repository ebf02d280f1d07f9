/*
 * Filter for event queries that inherits the optional StartDate and EndDate window and adds the
 * requesting User, optional event and calendar id lists, several text queries, paging by a
 * required Offset and an optional Count, a sort Order and a time-zone map keyed by int.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Events.Entities;

public sealed class EventDataRequest : DateIntervalBase
{
    public User? User { get; set; }

    public List<long>? EventIds { get; set; }

    public List<long>? CalendarIds { get; set; }

    public List<long>? AvailableCalendarIds { get; set; }

    public string? Query { get; set; }

    public string? TextQuery { get; set; }

    public string? ParticipantQuery { get; set; }

    public string? LocationQuery { get; set; }

    public string? ExcludeText { get; set; }
    
    public bool IsCheckParticipation { get; set; }

    public int Offset { get; set; }

    public int? Count { get; set; }

    public SortMode Order { get; set; }

    public Dictionary<int, CalendarTimeZone>? Timezones { get; set; }

    public long? OriginalId { get; set; }
}
