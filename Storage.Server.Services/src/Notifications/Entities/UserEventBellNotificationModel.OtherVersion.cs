/*
 * Describes a server-side bell notification for a user event: it fills itself from the
 * notification info by passing FillInternal a projection of the event parameters that includes a
 * calendar link.
 */
using System.Collections.Generic;
using Storage.Server.Common;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;

namespace Storage.Server.Services.Notifications.Entities
{
    public class UserEventBellNotificationModel : UserNotificationModel
    {
        public override UserNotificationType NotificationType => UserNotificationType.BellEventNotification;

        public override NotificationSource Source => NotificationSource.Server;

        public override void Fill(UserNotificationInfo info, Dictionary<long, User> users, IMessageSettingsService messageSettingsService)
        {
            // Null info fails here, before any parameters are read.
            ArgumentNullException.ThrowIfNull(info, nameof(info));

            FillInternal<UserEventNotificationParameters>(
                info,
                users,
                messageSettingsService,
                model => new
                {
                    model.Subject,
                    model.StartsAt,
                    model.TimeUntilStart,
                    model.Title,
                    Url = $"{messageSettingsService.GetByKey(MessageKeys.CalendarUrl)}/event/{model.EventId}/{model.EventStartDate.ToString("yyyy-MM-ddTHH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture)}"
                });
        }
    }
}
