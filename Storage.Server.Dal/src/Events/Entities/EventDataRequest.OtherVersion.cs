/*
 * Carries the filters for an event query: the inherited StartDate and EndDate bound the date
 * interval, the id lists and the text fields narrow the set of events, and Offset, Count and Order
 * page and sort the result.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Events.Entities;

/// <summary>
/// Параметры запроса событий
/// </summary>
public sealed class EventDataRequest : DateIntervalBase
{
    public User User { get; set; }

    public List<long> EventIds { get; set; }

    public List<long> CalendarIds { get; set; }

    public List<long> AvailableCalendarIds { get; set; }

    public string Query { get; set; }

    public string TextQuery { get; set; }

    public string ParticipantQuery { get; set; }

    public string LocationQuery { get; set; }

    public string ExcludeText { get; set; }

    public bool IsCheckParticipation { get; set; }

    public int Offset { get; set; }

    /// <summary>
    /// Nullable, unlike Offset, so a request can leave the page size unset.
    /// </summary>
    public int? Count { get; set; }

    public SortMode Order { get; set; }

    public Dictionary<int, CalendarTimeZone> Timezones { get; set; }

    /// <summary>
    /// Используется для связи приглашения с отмененной оригинальной встречей
    /// </summary>
    public long? OriginalId { get; set; }
}
