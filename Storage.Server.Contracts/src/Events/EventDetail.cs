/*
 * Describes one calendar event: its timing with time zone ids and offsets, place, recurrence rule,
 * participants, exceptions, notification state and attachments. Validate runs the recurrence check
 * first and then requires a positive CalendarId, returning a pass flag and a message. Clone makes
 * a copy that covers only some of the fields. GetBaseEventId resolves an exception event back to
 * the event it was created from.
 */
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Entities.Email;
using System.Collections.Generic;
using System.Linq;

namespace Storage.Server.Contracts.Events;

public sealed class EventDetail
{
    public long Id { get; set; }

    /// <summary> Часовой пояс создателя события </summary>
    public int? CalendarTimeZoneId { get; set; }

    public long? ParentId { get; set; }
    public long OwnerId { get; set; }
    public long CalendarId { get; set; }
    public long? RecurringId { get; set; }
    public EventRecurringType Type { get; set; }
    public string Name { get; set; }

    public string Description { get; set; }
    public DateTime StartDate { get; set; }
    /// <summary>
    /// No end date is held here. The end follows from StartDate plus this many seconds; for
    /// example, 5400 means an hour and a half.
    /// </summary>
    public long DurationInSeconds { get; set; }
    public EventStatus Status { get; set; }
    public DateTime? CancelledAt { get; set; }
    public string Address { get; set; }
    public string Place { get; set; }
    public long? GeoId { get; set; }

    /// <summary> 0-нет билетов, 1-только платные, 2-есть бесплатные, 3-только бесплатные </summary>
    public int? IsFree { get; set; }

    public bool IsPrivate { get; set; }

    /// <summary> Событие на весь день </summary>
    public bool? IsAllDay { get; set; }

    public bool HasMaterials { get; set; }
    public string ExternalId { get; set; }

    public EventRecurring Recurring { get; set; }

    public EventCategory Category { get; set; }

    /// <summary> Контакты/контрагенты/сотрудники. </summary>
    public List<EventParticipant> Participants { get; set; }

    /// <summary> Контакты событий </summary>
    public List<ShortContact> ParticipantContacts { get; set; }

    /// <summary> Исключения любых событий серии </summary>
    public List<EventException> Exceptions { get; set; }

    /// <summary> Флаг наличия контактов / контрагентов / сотрудников. Актуально для группового события, НЕ актуально для exception-событий. </summary>
    public bool HasParticipant { get; set; }

    public string Uid { get; set; }
    public DateTime? LastModificationDate { get; set; }
    public DateTime? Timestamp { get; set; }

    [Obsolete]
    public long? CurrentUserId { get; set; }

    /// <summary>
    /// Start and end each have their own time zone id, summer-offset flag and offset, so an event
    /// can start and end in different zones.
    /// </summary>
    public int? TimeZoneId { get; set; }
    public int? EndTimeZoneId { get; set; }
    public bool HasSummerOffset { get; set; }
    public bool EndHasSummerOffset { get; set; }
    public int StartTimeZoneOffset { get; set; }
    public int EndTimeZoneOffset { get; set; }

    /// <summary> Ревизия события </summary>
    public int Sequence { get; set; }
    /// <summary> Связь события с его организатором </summary>
    public long? OrganizerId { get; set; }
    /// <inheritdoc cref="EventSourceType" />
    public EventSourceType SourceType { get; set; }
    /// <summary> Исходная дата наступления события, для exception-событий серии </summary>
    public DateTime? RecurrenceDt { get; set; }

    [Obsolete]
    public long SingleId { get; set; }

    /// <summary> Идентификатор базового события, создавшего exception-событие. Актуально для exceptions. </summary>
    public long OriginalId { get; set; }

    /// <summary> Права доступа создателя события </summary>
    public AccessType? AccessType { get; set; }

    /// <summary> Идентификатор пользователя создавшего событие </summary>
    public long? CreatorId { get; set; }

    /// <inheritdoc cref="EventDetail"/>
    public EventDetail OriginalDetail { get; set; }

    /// <summary>
    /// Авторы событий вычисляемые по computed_event_access
    /// </summary>
    public List<EventAttending> Attendees { get; set; }

    /// <summary> Комментарии по содержанию события . </summary>
    public List<string> Comments { get; set; }

    /// <summary> Реквизиты рассылки </summary>
    public NotificationsPresence NotificationsPresence { get; set; }
    public DateTime? ResponseTimestamp { get; set; }
    public DateTime? ResponseSendStatusTimestamp { get; set; }
    public EventNotifySendStatus ResponseSendStatus { get; set; }

    /// <inheritdoc cref="EmailMessageAttachment"/>
    public List<EmailMessageAttachment> Attachments { get; set; }

    /// <summary>
    /// Returns true with an empty message when the event is valid. Otherwise it returns false with
    /// the first failing message. Recurrence errors come first, so an event with a bad recurrence
    /// and CalendarId 0 reports only the recurrence error.
    /// </summary>
    public Tuple<bool, string> Validate()
    {
        var recurringValidate = RecurringValidate();
        // Stops at the first recurrence error and returns that result unchanged.
        if (!recurringValidate.Item1) return recurringValidate;

        // Zero and negative ids both fail; for example, CalendarId 0 gives "CalendarId can not be
        // empty".
        if (CalendarId < 1)
            return Tuple.Create(false, "CalendarId can not be empty");

        return Tuple.Create(true, "");
    }


    /// <summary>
    /// With no Recurring rule, every Type passes. Otherwise the switch tries its cases in order and
    /// returns on the first case whose type and condition both match.
    /// </summary>
    private Tuple<bool, string> RecurringValidate()
    {
        if (Recurring == null)
            return Tuple.Create(true, "");

        switch (Type)
        {
            // A monthly rule needs a DayNumber.
            case EventRecurringType.EachMonth when (!Recurring.DayNumber.HasValue):
                return Tuple.Create(false, "DayNumber is empty");
            // EachYear is checked in three steps: DayNumber first, then whether MonthNumber is
            // present, then its range. For example, DayNumber 5 with MonthNumber 13 passes the
            // first two steps and fails at the range case with "MonthNumber can not be 13".
            case EventRecurringType.EachYear when (!Recurring.DayNumber.HasValue):
                return Tuple.Create(false, "DayNumber is empty");
            case EventRecurringType.EachYear when (!Recurring.MonthNumber.HasValue):
                return Tuple.Create(false, "MonthNumber is empty");
            // Only presence is checked, so a mask set to None still passes.
            case EventRecurringType.EachWeek when (!Recurring.DayOfWeek.HasValue):
                return Tuple.Create(false, "DayOfWeek is empty");
            // Reached only when DayNumber and MonthNumber are both set, because a null MonthNumber
            // was already caught by the case two steps earlier.
            case EventRecurringType.EachYear when Recurring.MonthNumber < 1 || Recurring.MonthNumber > 12:
                return Tuple.Create(false, $"MonthNumber can not be {Recurring.MonthNumber}");
            // Any other Type, or any type whose conditions all hold, counts as valid with an empty
            // message.
            default:
                return Tuple.Create(true, string.Empty);
        }
    }

    /// <summary>
    /// Joins the start date, name and recurrence type with spaces.
    /// </summary>
    public override string ToString()
    {
        return $"{StartDate} {Name} {Type}";
    }

    /// <summary>
    /// Copies only some fields into a new event. Id, OriginalId, RecurringId, Exceptions,
    /// Attachments, ParticipantContacts and several others keep their defaults. Participants gets a
    /// new list holding the same participant objects, while Recurring is copied through its own
    /// Clone.
    /// </summary>
    public EventDetail Clone()
    {
        return new EventDetail
        {
            StartDate = StartDate,
            Address = Address,
            CalendarId = CalendarId,
            CancelledAt = CancelledAt,
            Category = Category,
            Description = Description,
            DurationInSeconds = DurationInSeconds,
            ExternalId = ExternalId,
            GeoId = GeoId,
            HasMaterials = HasMaterials,
            IsPrivate = IsPrivate,
            Name = Name,
            IsFree = IsFree,
            OwnerId = OwnerId,
            Participants = Participants?.ToList(),
            Place = Place,
            Recurring = Recurring?.Clone(),
            Type = Type,
            IsAllDay = IsAllDay,
            HasParticipant = HasParticipant,
            TimeZoneId = TimeZoneId,
            CalendarTimeZoneId = CalendarTimeZoneId,
            EndTimeZoneId = EndTimeZoneId,
            EndTimeZoneOffset = EndTimeZoneOffset,
            StartTimeZoneOffset = StartTimeZoneOffset,
            ParentId = ParentId,
            Status = Status,
            Uid = Uid,
        };
    }

    /// <summary>
    /// A positive OriginalId wins; otherwise Id is returned. For example, OriginalId 0 with Id 42
    /// gives 42, and OriginalId 17 gives 17.
    /// </summary>
    public long GetBaseEventId()
    {
        return OriginalId > 0 ? OriginalId : Id;
    }
}
