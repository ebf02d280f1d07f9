/*
 * Handles a batch message for one user by creating event notifications from that user's settings
 * for new events, then updating existing notifications for changed events. Handle resolves the
 * user first and throws if the lookup returns null. Creation runs before updates. Each list is
 * skipped when it is null or empty. Both steps hand the per-event work to the notifications
 * service.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using Bsa.Msa.Common.Services.MessageHandling;
using FileStorage.Core.Helpers;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal.Notifications;
using Storage.Server.Services.Notifications;
using Storage.Server.Services.Users;

namespace Storage.Server.Processing.Handlers.Notifications;

public sealed class EventsNotificationsBatchHandler(IUserEventNotificationsService eventNotificationsService,
    IUserService userService, IUserEventNotificationsRepository eventNotificationsRepository,
    ILoggerFactory loggerFactory) : IMessageHandler<CreateNotificationsForEventsBatchMessage>
{
    private readonly IUserEventNotificationsService _eventNotificationsService = eventNotificationsService;
    private readonly IUserService _userService = userService;
    private readonly IUserEventNotificationsRepository _eventNotificationsRepository = eventNotificationsRepository;
    private readonly ILogger _logger = loggerFactory.CreateLogger<EventsNotificationsBatchHandler>();

    public void Handle(CreateNotificationsForEventsBatchMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        User? user = _userService.Get(message.UserId);
        if (user == null)
        {
            // The exception is an ArgumentNullException whose message carries the missing user id,
            // and it is thrown before anything is logged or written.
            throw new ArgumentNullException($"User {message.UserId} not found");
        }

        // Checking IsEnabled first avoids serializing the whole message to indented JSON when
        // Information logging is off.
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Handling batch for {UserId}", user.Id);
            _logger.LogInformation("Message:\n{0}", JsonSerializer.Serialize(message, new JsonSerializerOptions {WriteIndented = true }));
        }

        CreateNewNotifications(message.CreateForEvents, user);

        UpdateSettings(message.UpdateForEvents, user);
    }

    private void UpdateSettings(List<EventDetailShortInfo>? updateList, User user)
    {
        _logger.LogInformation("Updating from settings");

        if (NullHelper.IsNullOrEmpty(updateList))
        {
            return;
        }

        foreach (EventDetailShortInfo? backgroundEvent in updateList)
        {
            // Each event gets its own repository query, with a one-element id list, for the
            // notifications of that event and user. The results go with the event to
            // UpdateFromCalendarSettings, so a batch of N events costs N queries and N service
            // calls.
            List<UserEventNotification> changedNotifications =
                _eventNotificationsRepository.GetFromSettings(new List<long> { backgroundEvent.Id }, user.Id);

            _eventNotificationsService.UpdateFromCalendarSettings(user, changedNotifications, backgroundEvent);
        }
    }

    private void CreateNewNotifications(List<EventDetailShortInfo>? createList, User user)
    {
        _logger.LogInformation("Creating new notifications from settings");

        if (NullHelper.IsNullOrEmpty(createList))
        {
            return;
        }

        foreach (EventDetailShortInfo? backgroundEvent in createList)
        {
            // Each short event info is converted to a full event detail before the service creates
            // notifications from the user's settings.
            _eventNotificationsService.CreateFromSettings(user, backgroundEvent.ToEventDetail());
        }
    }
}
