/*
 * Builds the data-migration notification under the Disk source, passing the subject, the mode, the
 * file and byte totals, and an entity URL.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Common;
using Storage.Server.Services.UserActions;

namespace Storage.Server.Services.Notifications.Entities;

public sealed class UserDataMigrationUserNotificationModel : UserNotificationModel
{
    public override UserNotificationType NotificationType => UserNotificationType.UserDataMigration;

    public override NotificationSource Source => NotificationSource.Disk;

    public override void Fill(UserNotificationInfo info, Dictionary<long, User> users, IMessageSettingsService messageSettingsService)
    {
        ArgumentNullException.ThrowIfNull(info);

        // The URL comes from UserActionsHelper.GetEntityUrl with info.Type and SubjectId, the same
        // helper the share and role notifications use.
        FillInternal<UserNotificationDataMigrationParameters>(info, users, messageSettingsService, json => new
        {
            json.Subject,
            json.Mode,
            json.TotalFiles,
            json.TotalBytes,
            Url = UserActionsHelper.GetEntityUrl(messageSettingsService, info.Type, json.SubjectId)
        });
    }
}
