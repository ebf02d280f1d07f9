/*
 * Forwards an event notification message to the bell notification service, which saves the event
 * notifications.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Services.Messages;
using Storage.Server.Services.Notifications;

namespace Storage.Server.Processing.Handlers.Notifications;

#pragma warning disable CS1591

/// <summary>
/// Обработчик колокольчика на событие EMail
/// </summary>
public sealed class EventBellNotificationsHandler : IMessageHandler<SendEventNotificationMessage>
{
    private readonly IBellNotificationsService _bellNotifications;

    public EventBellNotificationsHandler(IBellNotificationsService bellNotifications)
    {
        _bellNotifications = bellNotifications;
    }

    /// <see cref="IMessageHandler{TMessage}"/>
    public void Handle(SendEventNotificationMessage message)
    {
        // No null check; the message is passed through unchanged.
        _bellNotifications.SaveEventNotifications(message);
    }
}
