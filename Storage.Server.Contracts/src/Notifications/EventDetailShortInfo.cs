/*
 * Carries one calendar event as a flat row, with its category and recurrence columns alongside the
 * event's own, as a type for serialization in bulk reminder processing. ToEventDetail is its only
 * logic. It copies the event fields one to one and folds the category and recurrence columns into
 * nested objects. Each nested object is built only when its id column has a value.
 */
using System.Diagnostics.CodeAnalysis;
using Storage.Server.Contracts.Events;

namespace Storage.Server.Contracts.Notifications;

/// <summary> Событие календаря одной строкой (с повторением и категорией), для пакетной обработки напоминаний </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class EventDetailShortInfo
{
    public long Id { get; set; }
    public long OwnerId { get; set; }
    public long? ParentId { get; set; }
    public long CalendarId { get; set; }
    /// <summary>
    /// When null, Category on the converted event is null and CategoryName, CategoryOrder and
    /// CategoryIconId are ignored. This id is not copied as a field of its own; it reaches the
    /// result only as Category.Id.
    /// </summary>
    public long? CategoryId { get; set; }
    /// <summary>
    /// Copied as RecurringId and also decides the nested recurrence: when null, Recurring is null
    /// and EndDate, the Recurring* columns, Hours, Minutes, Seconds and Count are all ignored.
    /// </summary>
    public long? RecurringId { get; set; }
    public EventRecurringType Type { get; set; }
    public string? Name { get; set; }
    public string? ExternalId { get; set; }
    public string? Description { get; set; }
    public long DurationInSeconds { get; set; }
    public string? Place { get; set; }
    public string? Address { get; set; }
    public long? GeoId { get; set; }
    public bool IsPrivate { get; set; }
    public bool HasMaterials { get; set; }
    public bool HasParticipant { get; set; }
    public EventStatus Status { get; set; }
    public DateTime? CancelledAt { get; set; }
    public string? Uid { get; set; }
    public bool? IsAllDay { get; set; }
    public int? TimeZoneId { get; set; }
    public int? EndTimeZoneId { get; set; }
    public int Sequence { get; set; }
    public long? OrganizerId { get; set; }
    public EventSourceType SourceType { get; set; }
    public int? IsFree { get; set; }
    public DateTime? RecurrenceDt { get; set; }
    /// <summary>
    /// Used twice by ToEventDetail: as the event's own start and as the start of the nested
    /// recurrence.
    /// </summary>
    public DateTime StartDate { get; set; }
    public long OriginalId { get; set; }
    public AccessType? AccessType { get; set; }
    public long? CreatorId { get; set; }
    public NotificationsPresence NotificationsPresence { get; set; }
    public DateTime? ResponseTimestamp { get; set; }
    public EventNotifySendStatus ResponseSendStatus { get; set; }
    public DateTime? ResponseSendStatusTimestamp { get; set; }
    public DateTime? LastModificationDate { get; set; }
    public DateTime? Timestamp { get; set; }

    /// <summary> Часовой пояс календаря </summary>
    public int? CalendarTimeZoneId { get; set; }

    /// <summary> Категория события </summary>
    public string? CategoryName { get; set; }
    /// <summary>
    /// Not nullable, so a row without a category still reads 0 here; the value is used only when
    /// CategoryId is set.
    /// </summary>
    public int CategoryOrder { get; set; }
    public long? CategoryIconId { get; set; }

    /// <summary> Повторение события </summary>
    public DateTime? EndDate { get; set; }
    /// <summary>
    /// Maps to Interval on the recurrence; the other Recurring* columns likewise lose the prefix,
    /// so RecurringDayOfWeek becomes DayOfWeek and RecurringWeekNumber becomes WeekNumber.
    /// </summary>
    public int? RecurringInterval { get; set; }
    /// <summary>
    /// Hours, Minutes and Seconds are not nullable and are copied into the recurrence as they are,
    /// so a value absent from the serialized row arrives as 0.
    /// </summary>
    public int Hours { get; set; }
    public int Minutes { get; set; }
    public int Seconds { get; set; }
    public int? RecurringDayNumber { get; set; }
    public int? RecurringMonthNumber { get; set; }
    public int? RecurringWeekNumber { get; set; }
    public Storage.Server.Contracts.Entities.DaysOfWeek? RecurringDayOfWeek { get; set; }
    public int? Count { get; set; }

    /// <summary> Переводит в <see cref="EventDetail"/> с повторением и категорией, если они заданы </summary>
    public EventDetail ToEventDetail()
    {
        // Builds a new EventDetail with new Category and Recurring objects on every call, so
        // changing the result later does not change this row.
        return new EventDetail
        {
            Id = Id,
            OwnerId = OwnerId,
            ParentId = ParentId,
            CalendarId = CalendarId,
            RecurringId = RecurringId,
            Type = Type,
            Name = Name,
            ExternalId = ExternalId,
            Description = Description,
            DurationInSeconds = DurationInSeconds,
            Place = Place,
            Address = Address,
            GeoId = GeoId,
            IsPrivate = IsPrivate,
            HasMaterials = HasMaterials,
            HasParticipant = HasParticipant,
            Status = Status,
            CancelledAt = CancelledAt,
            Uid = Uid,
            IsAllDay = IsAllDay,
            TimeZoneId = TimeZoneId,
            EndTimeZoneId = EndTimeZoneId,
            Sequence = Sequence,
            OrganizerId = OrganizerId,
            SourceType = SourceType,
            IsFree = IsFree,
            RecurrenceDt = RecurrenceDt,
            StartDate = StartDate,
            OriginalId = OriginalId,
            AccessType = AccessType,
            CreatorId = CreatorId,
            NotificationsPresence = NotificationsPresence,
            ResponseTimestamp = ResponseTimestamp,
            ResponseSendStatus = ResponseSendStatus,
            ResponseSendStatusTimestamp = ResponseSendStatusTimestamp,
            LastModificationDate = LastModificationDate,
            Timestamp = Timestamp,
            CalendarTimeZoneId = CalendarTimeZoneId,
            Category = CategoryId == null
                ? null
                : new EventCategory { Id = CategoryId.Value, Name = CategoryName, Order = CategoryOrder, IconId = CategoryIconId },
            Recurring = RecurringId == null
                ? null
                : new EventRecurring
                {
                    Id = RecurringId.Value,
                    StartDate = StartDate,
                    EndDate = EndDate,
                    Interval = RecurringInterval,
                    Hours = Hours,
                    Minutes = Minutes,
                    Seconds = Seconds,
                    DayNumber = RecurringDayNumber,
                    MonthNumber = RecurringMonthNumber,
                    WeekNumber = RecurringWeekNumber,
                    DayOfWeek = RecurringDayOfWeek,
                    Count = Count
                }
        };
    }
}
