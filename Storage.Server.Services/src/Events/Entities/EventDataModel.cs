using Storage.Server.Contracts;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Notifications;

namespace Storage.Server.Services.Events.Entities;

/// <summary>
/// Event transfer model; lists such as Exceptions, Participants and Notifications may be null when
/// not loaded.
/// </summary>
public sealed class EventDataModel
{
    public long Id { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public DateTime? StartDate { get; set; }

    public DateTime? EndDate { get; set; }

    public long CalendarId { get; set; }

    public int? CategoryId { get; set; }

    public long OwnerId { get; set; }

    public EventRecurringType Type { get; set; }

    public EventStatus Status { get; set; }

    /// <summary>
    /// Время отмены
    /// </summary>
    public DateTime? CancelledAt { get; set; }

    public string Address { get; set; }

    public string Place { get; set; }

    public bool IsPrivate { get; set; }

    public bool? IsAllDay { get; set; }

    /// <summary>
    /// Nullable int rather than bool, so it can hold more than two states or none.
    /// </summary>
    public int? IsFree { get; set; }

    public bool HasMaterials { get; set; }

    public bool HasParticipant { get; set; }

    /// <summary>
    /// Three time zone ids: the calendar's zone, the start zone and a separate end zone.
    /// </summary>
    public int? CalendarTimeZoneId { get; set; }

    public int? TimeZoneId { get; set; }

    public int? EndTimeZoneId { get; set; }

    public EventRecurringDataModel Recurring { get; set; }

    public List<EventException> Exceptions { get; set; }

    public List<ParticipantModel> Participants { get; set; }

    public ShortParticipantModel ParticipantInfo { get; set; }

    public EventOrganizerModel Organizer { get; set; }

    public EventSaveType SaveType { get; set; }

    /// <summary>
    /// Уникальный идентификатор ивента
    /// Указан в файле
    /// </summary>
    public string Uid { get; set; }

    /// <summary>
    /// Дата создания повтора
    /// </summary>
    public DateTime? RecurrenceDt { get; set; }

    /// <summary>
    /// Время последнего обновления
    /// </summary>
    public DateTime LastModificationDate { get; set; }

    /// <summary>
    /// Compared with the original event's Id in EventActorSession to detect linked copies; 0 means
    /// no original.
    /// </summary>
    public long OriginalId { get; set; }

    /// <summary>
    /// Id родительского события
    /// </summary>
    public long? ParentId { get; set; }

    /// <summary>
    /// родительское событие
    /// </summary>
    public EventDataModel Parent { get; set; }

    /// <summary>
    /// Смещение таймзоны начала события в минутах
    /// Для календаря
    /// </summary>
    public int StartTimeZoneOffset { get; set; }

    /// <summary>
    /// Смещение таймзоны конца события в минутах.
    /// Для календаря
    /// </summary>
    public int EndTimeZoneOffset { get; set; }

    public long? OrganizerId { get; set; }

    public AccessType? AccessType { get; set; }

    public EventSourceType SourceType { get; set; }

    /// <summary>
    /// Список напоминаний
    /// </summary>
    public List<UserEventNotificationModel> Notifications { get; set; }

    /// <summary>
    /// Separate from Status and CancelledAt; callers may set them independently.
    /// </summary>
    public bool IsEventCanceled { get; set; }

    public bool? IsRecurrenceCanceled { get; set; }
    /// <summary>
    /// Предложенные альтернативные варианты
    /// </summary>
    public List<EventCounterProposalModel> CounterProposals { get; set; }
}
