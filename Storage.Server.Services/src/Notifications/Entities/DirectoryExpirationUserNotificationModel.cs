/*
 * Turns a stored directory-expiration notification into message content for the user. Fill reads
 * the stored parameters through FillInternal and passes on only the subject, days left, directory
 * and document counts, summary, and a link built from the notification's type and subject id.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Common;
using Storage.Server.Services.UserActions;

namespace Storage.Server.Services.Notifications.Entities;

/// <summary>
/// Tells the user that items are expiring; the counts and summary are passed through as stored.
/// </summary>
public sealed class DirectoryExpirationUserNotificationModel : UserNotificationModel
{
    public override UserNotificationType NotificationType => UserNotificationType.DirectoryExpiration;

    public override NotificationSource Source => NotificationSource.Disk;

    public override void Fill(UserNotificationInfo info, Dictionary<long, User> users, IMessageSettingsService messageSettingsService)
    {
        // Checked before FillInternal runs, since the link lambda also reads info.Type.
        ArgumentNullException.ThrowIfNull(info);

        FillInternal<UserNotificationDirectoryExpirationParameters>(info, users, messageSettingsService, json => new
        {
            json.Subject,
            json.DaysUntilExpiration,
            json.DirectoryCount,
            json.DocumentCount,
            json.ExpiringItemsSummary,
            Url = UserActionsHelper.GetEntityUrl(messageSettingsService, info.Type, json.SubjectId)
        });
    }
}
