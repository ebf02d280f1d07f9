/*
 * Extends DateIntervalBase with event query inputs: the User, the event, calendar and available
 * calendar ids, Query text, a participation check flag, an Offset with an optional Count, a sort
 * Order and time zones keyed by int.
 */
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Entities.Calendar;

namespace Storage.Server.Dal.Events;

public sealed class EventDataRequest : DateIntervalBase
{
    public User User { get; set; }

    public List<long> EventIds { get; set; }

    public List<long> CalendarIds { get; set; }

    public List<long> AvailableCalendarIds { get; set; }

    public string Query { get; set; }

    public bool IsCheckParticipation { get; set; }
    public int Offset { get; set; }

    public int? Count { get; set; }
    public SortMode Order { get; set; }

    public Dictionary<int, CalendarTimeZone> Timezones { get; set; }
}
