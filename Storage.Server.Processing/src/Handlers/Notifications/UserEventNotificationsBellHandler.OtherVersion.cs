/*
 * Stores a user's event notification in the bell by passing the whole message to the bell
 * notification service. A null message throws ArgumentNullException before the service is called.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Common;
using Storage.Server.Dal.Notifications;
using Storage.Server.Services.Impl.Notifications;
using Storage.Server.Services.Messages;
using Storage.Server.Services.Notifications;

namespace Storage.Server.Processing.Handlers.Notifications;

/// <summary>
/// Обработчик сообщений от пользователя в колокольчик
/// </summary>
public sealed class UserEventNotificationsBellHandler : IMessageHandler<SendNotificationToBellMessage>
{
    private readonly IBellNotificationsService _bellNotifications;

    public UserEventNotificationsBellHandler(IBellNotificationsService bellNotifications)
    {
        _bellNotifications = bellNotifications;
    }
    
    public void Handle(SendNotificationToBellMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // The message is passed through unchanged, and any exception from the service propagates
        // to the caller.
        _bellNotifications.SaveUserEventNotification(message);
    }
}
