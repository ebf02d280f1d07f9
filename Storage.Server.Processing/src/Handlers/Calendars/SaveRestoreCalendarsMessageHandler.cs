using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Contracts.Events;
using Storage.Server.Dal.Calendars;
using Storage.Server.Dal.Events;

namespace Storage.Server.Processing.Handlers.Calendars;

/// <summary>
///     Сообщение сохранения события для его переброски из одного календаря на другой
/// </summary>
public sealed class SaveRestoreCalendarsMessage
{
    /// <summary>
    ///     Идентификатор календаря на который нужно вернуть событие
    /// </summary>
    public long ToCalendarId { get; set; }

    /// <summary>
    ///     Событие для сохранения
    /// </summary>
    public Event Event { get; set; }

    /// <summary>
    ///     Перезаписываемое повторяющиее событие
    /// </summary>
    public EventDetail Recurring { get; set; }

    /// <summary>
    ///     Материалы события
    /// </summary>
    public List<long> Materials { get; set; }
}

/// <summary>
///     Обработчик сообщения <see cref="SaveRestoreCalendarsMessage" />,
///     для переброски всех событий из одного календаря на указанный календарь
/// </summary>
public sealed class SaveRestoreCalendarsMessageHandler : IMessageHandler<SaveRestoreCalendarsMessage>
{
    private readonly ICalendarRepository _calendarRepository;
    private readonly IEventRepository _eventRepository;

    /// <summary>
    ///     Создает экземпляр обработчика <see cref="SaveRestoreCalendarsMessageHandler" />
    /// </summary>
    /// <param name="calendarRepository">Репозиторий календарей</param>
    /// <param name="eventRepository">Репозиторий событий</param>
    public SaveRestoreCalendarsMessageHandler(
        ICalendarRepository calendarRepository,
        IEventRepository eventRepository)
    {
        _calendarRepository = calendarRepository;
        _eventRepository = eventRepository;
    }

    /// <summary>
    ///     Обработать сообщение
    /// </summary>
    /// <param name="message">Сообщение</param>
    public void Handle(SaveRestoreCalendarsMessage message)
    {
        // A message normally carries either Recurring or Event. The existence check repeats the
        // one done when publishing, in case the event was saved in the meantime.
        if (message.Recurring != null)
        {
            if (_eventRepository.IsExists(message.Recurring.ExternalId))
                return;

            _eventRepository.Save(message.Recurring);
            // Materials are linked using the id assigned by Save, so saving must come first. A
            // null Materials list would throw here.
            message.Materials.ForEach(x => { _eventRepository.AddMaterial(x, message.Recurring.Id); });
        }

        if (message.Event != null)
        {
            if (_eventRepository.IsExists(message.Event.Details.ExternalId))
                return;

            _eventRepository.Save(message.Event.Details);
            // Event details are saved on their own. The Event wrapper is not saved.
            message.Materials.ForEach(x => { _eventRepository.AddMaterial(x, message.Event.Details.Id); });
        }
    }
}
