/*
 * Builds an upcoming-event notification: it reads UserEventNotificationParameters from the info
 * and maps them into the fields the notification carries, including a calendar link to the event.
 */
using System.Collections.Generic;
using System.Globalization;
using Storage.Server.Common;
using Storage.Server.Contracts.Notifications;

namespace Storage.Server.Services.Notifications.Entities
{
    public class UserEventBellNotificationModel : UserNotificationModel
    {
        public override UserNotificationType NotificationType => UserNotificationType.EventUpcomingNotification;
        public override NotificationSource Source => NotificationSource.Mail;

        public override void Fill(UserNotificationInfo info, Dictionary<long, Contracts.Models.User> users, IMessageSettingsService messageSettingsService)
        {
            // Only info is checked for null.
            ArgumentNullException.ThrowIfNull(info, nameof(info));
            // The link joins the configured calendar URL, the event id and the start date, written
            // with invariant culture so the thread culture cannot change it; the trailing Z is
            // literal text.
            this.FillInternal<UserEventNotificationParameters>(info, users, messageSettingsService,
                model => new
                {
                    model.Subject,
                    model.StartsAt,
                    model.TimeUntilStart,
                    model.Title,
                    Url = $"{messageSettingsService.GetByKey(MessageKeys.CalendarUrl)}/event/{model.EventId}/{model.EventStartDate.ToString("yyyy-MM-ddTHH:mm:ss'Z'", CultureInfo.InvariantCulture)}",
                });
        }
    }
}
