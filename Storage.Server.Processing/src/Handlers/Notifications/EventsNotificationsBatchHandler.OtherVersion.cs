/*
 * Applies one batch message to the database. It creates notifications for the events in
 * CreateForEvents, then updates notifications from calendar settings for the events in
 * UpdateForEvents. Handle checks the message and resolves the user first. The two private methods
 * then run in that order, each one event at a time.
 */
using System;
using System.Text.Json;
using Bsa.Msa.Common.Services.MessageHandling;
using FileStorage.Core.Helpers;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal.Notifications;
using Storage.Server.Services.Notifications;
using Storage.Server.Services.Users;

namespace Storage.Server.Processing.Handlers.Notifications;

/// <summary>Обработчик сообщений на обновление событий в БД</summary>
public sealed class EventsNotificationsBatchHandler : IMessageHandler<CreateNotificationsForEventsBatchMessage>
{
    private readonly IUserEventNotificationsService _eventNotificationsService;
    private readonly IUserService _userService;
    private readonly IUserEventNotificationsRepository _eventNotificationsRepository;
    private readonly ILogger _logger;

    /// <summary>Инициализирует экземпляр <see cref="EventsNotificationsBatchHandler"/>.</summary>
    public EventsNotificationsBatchHandler(IUserEventNotificationsService eventNotificationsService, IUserService userService,
        IUserEventNotificationsRepository eventNotificationsRepository, ILoggerFactory loggerFactory)
    {
        _eventNotificationsService = eventNotificationsService;
        _userService = userService;
        _eventNotificationsRepository = eventNotificationsRepository;
        _logger = loggerFactory.CreateLogger<EventsNotificationsBatchHandler>();
    }

    /// <see cref="IMessageHandler{TMessage}" />
    public void Handle(CreateNotificationsForEventsBatchMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // An unknown user id aborts the batch before any notification is touched.
        var user = _userService.Get(message.UserId);
        if (user == null)
        {
            throw new ArgumentNullException($"User {message.UserId} not found");
        }
        
        // The whole message is serialized to indented JSON only when Information logging is
        // enabled.
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Handling batch for {UserId}", user.Id);
            _logger.LogInformation("Message:\n{0}", JsonSerializer.Serialize(message, new JsonSerializerOptions
            {
                WriteIndented = true
            }));
        }

        // 1. Создание записей
        CreateNewNotifications(message.CreateForEvents, user);
            
        // 2. Обновление данных
        UpdateSettings(message.UpdateForEvents, user);
        
    }

    /// <summary>
    /// For each event, the settings-based notifications of that single event id and user are read,
    /// then passed with the event to the update. A batch of 100 events makes 100 reads and 100
    /// updates.
    /// </summary>
    private void UpdateSettings(List<EventDetailShortInfo> updateList, Contracts.Models.User? user)
    {
        // Logged on every call, even when the list turns out to be empty.
        _logger.LogInformation("Updating from settings");
        // Null and empty lists are both a no-op.
        if (updateList.IsNullOrEmpty())
        {
            return;
        }

        foreach (var eventShortInfo in updateList)
        {
            var notifications = _eventNotificationsRepository.GetFromSettings(new List<long>() { eventShortInfo.Id }, user.Id);
            _eventNotificationsService.UpdateFromCalendarSettings(user, notifications, eventShortInfo);;
        }
    }

    /// <summary>
    /// Each short event info is converted to a full event detail before notifications are created
    /// from settings, one event at a time.
    /// </summary>
    private void CreateNewNotifications(List<EventDetailShortInfo> createList, Contracts.Models.User? user)
    {
        _logger.LogInformation("Creating new notifications from settings");
        if (createList.IsNullOrEmpty())
        {
            return;
        }

        foreach (var eventShortInfo in createList)
        {
            _eventNotificationsService.CreateFromSettings(user, eventShortInfo.ToEventDetail());
        }
    }
}
