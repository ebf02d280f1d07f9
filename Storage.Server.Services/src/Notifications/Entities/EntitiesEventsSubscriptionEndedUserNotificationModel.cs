/*
 * Builds the notification for an ended entity-events subscription under the Disk source. Fill
 * reads the parameters as UserNotificationEntitiesEventsSubscriptionEndedParameters and passes on
 * SubscriptionId, Period and Items unchanged, with no URL.
 */
using Storage.Server.Common;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;

namespace Storage.Server.Services.Notifications.Entities;

public sealed class EntitiesEventsSubscriptionEndedUserNotificationModel : UserNotificationModel
{
    public override UserNotificationType NotificationType => UserNotificationType.EntitiesEventsSubscriptionEnded;

    public override NotificationSource Source => NotificationSource.Disk;

    public override void Fill(UserNotificationInfo info, Dictionary<long, User> users, IMessageSettingsService messageSettingsService)
    {
        // Rejects a null info before it is handed to FillInternal.
        ArgumentNullException.ThrowIfNull(info);

        FillInternal<UserNotificationEntitiesEventsSubscriptionEndedParameters>(info, users, messageSettingsService, json => new
        {
            json.SubscriptionId,
            json.Period,
            json.Items
        });
    }
}
