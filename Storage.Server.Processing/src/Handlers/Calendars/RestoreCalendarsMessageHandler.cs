/*
 * Copies every event of one calendar into another by publishing one save message per event. It
 * reads single events within twenty years centred on now, then recurring events for the same
 * request. Each event gets a uid: its ExternalId, or "re_" plus its detail id. Events whose uid
 * already exists are skipped. For the rest, ids are reset, the calendar is set to the target and
 * participants and materials are attached. SaveRestoreCalendarsMessageHandler then does the actual
 * save, checking the uid once more.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Dal;
using Storage.Server.Dal.Calendars;
using Storage.Server.Dal.Events;
using Storage.Server.Dal.Events.Entities;

namespace Storage.Server.Processing.Handlers.Calendars;

/// <summary>
///     Сообщение восстановления календарей, событий
/// </summary>
public sealed class RestoreCalendarsMessage
{
    /// <summary>
    ///     Идентификатор календаря из которого нужно восстановить все события
    /// </summary>
    public long FromCalendarId { get; set; }

    /// <summary>
    ///     Идентификатор календаря, в который нужно восстановить все события
    /// </summary>
    public long ToCalendarId { get; set; }
}

/// <summary>
///     Обработчик сообщения <see cref="RestoreCalendarsMessage" />
///     для переброски всех событий из одного календаря на указанный календарь
/// </summary>
public sealed class RestoreCalendarsMessageHandler : IMessageHandler<RestoreCalendarsMessage>
{
    private readonly ICalendarRepository _calendarRepository;
    private readonly IEventRepository _eventRepository;
    /// <summary>
    /// Used to hand each prepared copy to SaveRestoreCalendarsMessageHandler instead of saving it
    /// here.
    /// </summary>
    private readonly ISimpleBus _simpleBus;
    private readonly ISessionProvider _sessionProvider;

    /// <summary>
    ///     Создает экземпляр обработчика <see cref="RestoreCalendarsMessageHandler" />
    /// </summary>
    /// <param name="calendarRepository">Репозиторий календарей</param>
    /// <param name="eventRepository">Репозиторий событий</param>
    public RestoreCalendarsMessageHandler(
        ICalendarRepository calendarRepository,
        IEventRepository eventRepository,
        ISimpleBus simpleBus,
        ISessionProvider sessionProvider)
    {
        _calendarRepository = calendarRepository;
        _eventRepository = eventRepository;
        _simpleBus = simpleBus;
        _sessionProvider = sessionProvider;
    }

    /// <summary>
    ///     Обработать сообщение
    /// </summary>
    /// <param name="message">Сообщение</param>
    public void Handle(RestoreCalendarsMessage message)
    {
        // The window runs from ten years before to ten years after the current UTC time. Events
        // outside it are not copied.
        var eventRequest = new EventDataRequest
        {
            CalendarIds = [message.FromCalendarId],
            StartDate = DateTime.UtcNow.AddYears(-10),
            EndDate = DateTime.UtcNow.AddYears(10)
        };
        // One session is opened for the whole run and shared by the event, participant and
        // material reads. It is disposed when Handle returns.
        using var session = _sessionProvider.Get();
        foreach (var ev in _eventRepository.Get(eventRequest, session))
        {
            var eventDetail = ev.Details;

            // For example, a detail with id 42 and no ExternalId gets uid "re_42", and a detail
            // with an ExternalId keeps it. Because the copy is saved with that uid as its
            // ExternalId, a second run finds it through IsExists and skips it.
            var uid = $"re_{eventDetail.Id}";
            if (!string.IsNullOrEmpty(eventDetail.ExternalId)) uid = eventDetail.ExternalId;

            if (_eventRepository.IsExists(uid))
                continue;

            var participants = _eventRepository.GetParticipants(eventDetail.Id, session);
            var materials = _eventRepository.GetMaterials(eventDetail.Id, session);

            // Participant ids are zeroed like the event ids below, so the published copy no longer
            // refers to the source rows by id.
            participants.ForEach(x => x.Id = 0);

            eventDetail.Id = 0;
            ev.Id = 0;
            ev.SingleId = 0;
            eventDetail.ExternalId = uid;
            eventDetail.CalendarId = message.ToCalendarId;
            eventDetail.Participants = participants;

            // The save handler checks IsExists on the same uid again before saving. A duplicate
            // published before the first copy is stored is therefore dropped there.
            _simpleBus.Publish(new SaveRestoreCalendarsMessage
            {
                ToCalendarId = message.ToCalendarId,
                Event = ev,
                Materials = materials
            });
        }

        // Recurring events use the same request but are read without the session. Each one is
        // published through Recurring instead of Event.
        var recurring = _eventRepository.GetRecurring(eventRequest);
        foreach (var eventDetail in recurring)
        {
            var uid = $"re_{eventDetail.Id}";
            if (!string.IsNullOrEmpty(eventDetail.ExternalId)) uid = eventDetail.ExternalId;

            if (_eventRepository.IsExists(uid))
                continue;
            var participants = _eventRepository.GetParticipants(eventDetail.Id, session);
            var materials = _eventRepository.GetMaterials(eventDetail.Id, session);

            participants.ForEach(x => x.Id = 0);

            eventDetail.Id = 0;
            // The recurrence part travels with the detail, so its id is reset as well.
            eventDetail.Recurring.Id = 0;
            eventDetail.ExternalId = uid;
            eventDetail.CalendarId = message.ToCalendarId;
            eventDetail.Participants = participants;

            _simpleBus.Publish(new SaveRestoreCalendarsMessage
            {
                ToCalendarId = message.ToCalendarId,
                Recurring = eventDetail,
                Materials = materials
            });
        }
    }
}
