using Storage.Server.Contracts.Notifications;

namespace Storage.Server.Services.Messages;

/// <summary>
/// A batch (up to 20) of user event notifications to be shown in the bell
/// (published by UserEventNotificationsService, handled by UserEventNotificationsBellHandler).
/// </summary>
public sealed class SendNotificationToBellMessage
{
    public List<UserEventNotification> Notifications { get; set; }
}
