/*
 * Splits a user's calendar events into pages and publishes one
 * CreateNotificationsForEventsBatchMessage per page, the message type that
 * EventsNotificationsBatchHandler handles. Handle loads the user and opens one database session.
 * It then reads pages of short event details and fetches the user's customizations for each page's
 * event ids. Events to refresh from the calendar's default notification settings go into the
 * update list. Paging stops on an empty page, or after publishing a page shorter than the batch
 * size.
 */
using System.Text.Json;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using FileStorage.Core.Helpers;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal;
using Storage.Server.Dal.Events;
using Storage.Server.Dal.Notifications;
using Storage.Server.Services.Events;
using Storage.Server.Services.Users;

namespace Storage.Server.Processing.Handlers.Notifications;

/// <summary>Обработчик сообщения об обновлении настроек календаря</summary>
public sealed class CalendarNotificationSettingsUpdateHandler : IMessageHandler<StartProcessingMassEventNotificationsMessage>
{
    private readonly IEventRepository _eventRepository;
    private readonly IEventService _eventService;
    private readonly IUserService _userService;
    private readonly ISingleRmqBus _singleRmqBus;
    private readonly ISessionProvider _sessionProvider;
    private readonly IUserEventNotificationsRepository _eventNotificationsRepository;
    private readonly ICalendarService _calendarService;
    private readonly ILogger _logger;

    /// <summary>Размер батча, для обработки</summary>
    private readonly int BATCH_SIZE = 100;

    /// <summary>Инициализирует экземпляр <see cref="CalendarNotificationSettingsUpdateHandler"/>.</summary>
    public CalendarNotificationSettingsUpdateHandler(IEventRepository eventRepository, IEventService eventService, IUserService userService, ISingleRmqBus singleRmqBus,
        ISessionProvider sessionProvider, IUserEventNotificationsRepository eventNotificationsRepository, ICalendarService calendarService, ILoggerFactory loggerFactory)
    {
        _eventRepository = eventRepository;
        _eventService = eventService;
        _userService = userService;
        _singleRmqBus = singleRmqBus;
        _sessionProvider = sessionProvider;
        _eventNotificationsRepository = eventNotificationsRepository;
        _calendarService = calendarService;
        _logger = loggerFactory.CreateLogger<CalendarNotificationSettingsUpdateHandler>();
    }

    /// <see cref="IMessageHandler{TMessage}"/>
    public void Handle(StartProcessingMassEventNotificationsMessage? message)
    {
        // A null message is ignored silently, while an unknown user id below fails the handling
        // with an exception.
        if (message == null) return;
        var user = _userService.Get(message.UserId);
        if (user == null)
        {
            throw new ArgumentException("Unable to find user");
        }

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Handling settings update for {UserId} for calendar {MessageCalendarId}", user.Id, message.CalendarId);
        }

        // Zero-based page index; page 2 with a size of 100 reads from offset 200.
        var currentBatch = 0;
        var onlyTurnOn = message.PreviouseNotifications.IsNullOrEmpty() && !message.CurrentNotifications.IsNullOrEmpty();
        List<EventDetailShortInfo> events;
        // One session serves every page query of this call and is disposed when Handle returns,
        // whether by break, by the loop ending or by an exception.
        using var session = _sessionProvider.Get();
        do
        {
            // Fresh lists per page, so each published message carries only that page's events.
            var createList = new List<EventDetailShortInfo>();
            var updateList = new List<EventDetailShortInfo>();

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Finding events for {UserId} for calendar {MessageCalendarId}", user.Id, message.CalendarId);
            }

            // Offset is BATCH_SIZE * currentBatch. If the user has 230 events, pages of 100, 100
            // and 30 are read and published, and the loop ends after the short page.
            events = _eventRepository.GetShortEventDetails(message.CalendarId, user.Id, BATCH_SIZE * currentBatch, BATCH_SIZE, session);

            // An empty page ends the loop without publishing. If the total is an exact multiple of
            // 100, the last full page is published and the next read returns nothing.
            if (!events.FastAny())
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("No events for {UserId} for calendar {MessageCalendarId}", user.Id, message.CalendarId);
                }

                break;
            }
            
            var eventIds = events.Select(d => d.Id).ToList();
            // Customizations are fetched once per page, not once per event, and are matched to
            // events in memory below.
            var eventCustomizations = _eventRepository.GetCustomizations(eventIds, user.Id);

                foreach (var detailShortInfo in events)
                {
                    // An event with no customization record, or one whose record has
                    // UpdateDefaultNotifications set, is refreshed from defaults. Any other record
                    // keeps the event out of the update list.
                    var isException = eventCustomizations.FirstOrDefault(e => e.EventId == detailShortInfo.Id);
                    if (isException == null || isException.UpdateDefaultNotifications)
                    {
                        updateList.Add(detailShortInfo);
                    }
                    // иначе кастомка и обновлять не надо
                }
            
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Sending batch for user {UserId} for calendar {MessageCalendarId}", user.Id, message.CalendarId);
            }

            var @event = new CreateNotificationsForEventsBatchMessage
            {
                CreateForEvents = createList,
                UpdateForEvents = updateList,
                UserId = user.Id
            };

            // Guarding on IsEnabled means the indented JSON serialization of the whole message
            // runs only when Information logging is on.
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Message:\n{0}", JsonSerializer.Serialize(@event, new JsonSerializerOptions
                {
                    WriteIndented = true
                }));
            }
            
            // Published once per non-empty page, so 230 events produce three messages.
            _singleRmqBus.Publish(@event);
            
            // The do-while condition reads events.Count, so a page with fewer than BATCH_SIZE
            // items is treated as the last one.
            currentBatch++;
            
        }
        while (events.Count >= BATCH_SIZE);
    }
}
