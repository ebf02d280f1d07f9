/*
 * Flat record for one event that carries its core fields together with its recurrence settings,
 * category, time-zone ids, access type and response-sending state. It has no logic: every member
 * is a plain settable property, so an instance holds only what its filler assigned.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Events;

namespace Storage.Server.Dal.Events.Entities;

public sealed class EventInternal
{
    public int? CalendarTimeZoneId { get; set; }

    public long EventId { get; set; }

    /// <summary>
    /// Id and EventId are separate values, and nothing here keeps them equal.
    /// </summary>
    public long Id { get; set; }
    public long OwnerId { get; set; }

    public bool? IsAllDay { get; set; }

    public string? Description { get; set; }

    /// <summary>
    /// The null! initializer only silences the nullable warning; Name stays null until it is
    /// assigned.
    /// </summary>
    public string Name { get; set; } = null!;

    public DateTime Date { get; set; }

    public DateTime StartDate { get; set; }

    public DateTime? EndDate { get; set; }

    public int CalendarId { get; set; }

    public long DetailId { get; set; }

    public EventRecurringType Type { get; set; }

    public EventStatus Status { get; set; }

    public DateTime? CancelledAt { get; set; }

    /// <summary>
    /// DurationInSeconds and the Hours, Minutes and Seconds fields are independent; nothing here
    /// derives one from the others.
    /// </summary>
    public long DurationInSeconds { get; set; }

    public int Sequence { get; set; }

    public string? Address { get; set; }

    public string? Place { get; set; }

    public long? GeoId { get; set; }

    public DateTime LastModificationDate { get; set; }

    public DateTime Timestamp { get; set; }

    public int? IsFree { get; set; }

    public bool IsPrivate { get; set; }

    public bool HasParticipant { get; set; }

    public bool HasMaterials { get; set; }

    public string? ExternalId { get; set; }

    public string? Uid { get; set; }

    /// <summary>
    /// The recurrence fields are nullable, so an unset value stays distinct from zero.
    /// </summary>
    public long? RecurringId { get; set; }

    public int? RecurringInterval { get; set; }

    public int Hours { get; set; }

    public int Minutes { get; set; }

    public int Seconds { get; set; }

    public int? RecurringDayNumber { get; set; }

    public int? RecurringMonthNumber { get; set; }

    public int? RecurringWeekNumber { get; set; }

    public DaysOfWeek? RecurringDayOfWeek { get; set; }

    public int? Count { get; set; }

    public int? CategoryId { get; set; }

    public string? CategoryName { get; set; }

    public int CategoryOrder { get; set; }

    public long? CategoryIconId { get; set; }

    public long? ParentId { get; set; }

    /// <summary>
    /// CalendarTimeZoneId, TimeZoneId and EndTimeZoneId are three separate nullable ids, each set
    /// on its own.
    /// </summary>
    public int? TimeZoneId { get; set; }
    public int? EndTimeZoneId { get; set; }

    public int? OrganizerId { get; set; }

    public DateTime? RecurrenceDt { get; set; }

    public long OriginalId { get; set; }

    public AccessType AccessType { get; set; }

    public long? CreatorId { get; set; }

    public DateTime? ResponseTimestamp { get; set; }

    public DateTime? ResponseSendStatusTimestamp { get; set; }

    public EventNotifySendStatus ResponseSendStatus { get; set; }
}
