/*
 * Notification models for shared directories, projects, calendars and rooms, and for assigned or
 * removed roles. DirectoryShareUserNotificationModel and RoleAssignedUserNotificationModel each
 * override Fill. Their subclasses change only NotificationType and Source, so they inherit the
 * same payload: the access type or the customer name, the subject, and a URL that
 * UserActionsHelper.GetEntityUrl builds from info.Type and SubjectId.
 */
using Storage.Server.Common;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Services.UserActions;

namespace Storage.Server.Services.Notifications.Entities;

public class DirectoryShareUserNotificationModel : UserNotificationModel
{
    public override NotificationSource Source => NotificationSource.Disk;

    public override UserNotificationType NotificationType => UserNotificationType.DirectoryShare;

    public override void Fill(UserNotificationInfo info, Dictionary<long, User> users, IMessageSettingsService messageSettingsService)
    {
        ArgumentNullException.ThrowIfNull(info);

        // The URL depends on the info's Type rather than on this class, so the three share
        // subclasses reuse this Fill unchanged.
        FillInternal<UserNotificationAccessParameters>(info, users, messageSettingsService, json => new
        {
            json.AccessType,
            json.Subject,
            Url = UserActionsHelper.GetEntityUrl(messageSettingsService, info.Type, json.SubjectId)
        });
    }
}

/// <summary>
/// Only the type and source differ here. Fill, and with it the payload shape, comes from
/// DirectoryShareUserNotificationModel, as it does for the calendar and room variants below.
/// </summary>
public sealed class ProjectShareUserNotificationModel : DirectoryShareUserNotificationModel
{
    public override UserNotificationType NotificationType => UserNotificationType.ProjectShare;

    public override NotificationSource Source => NotificationSource.Projects;
}

public sealed class CalendareShareUserNotificationModel : DirectoryShareUserNotificationModel
{
    public override UserNotificationType NotificationType => UserNotificationType.CalendareShare;

    public override NotificationSource Source => NotificationSource.Calendar;
}

public sealed class RoomShareUserNotificationModel : DirectoryShareUserNotificationModel
{
    public override UserNotificationType NotificationType => UserNotificationType.RoomShare;

    public override NotificationSource Source => NotificationSource.Disk;
}

public class RoleAssignedUserNotificationModel : UserNotificationModel
{
    public override UserNotificationType NotificationType => UserNotificationType.RoleAssigned;

    public override NotificationSource Source => NotificationSource.Admin;

    public override void Fill(UserNotificationInfo info, Dictionary<long, User> users, IMessageSettingsService messageSettingsService)
    {
        ArgumentNullException.ThrowIfNull(info);

        FillInternal<UserNotificationRoleActionParameters>(info, users, messageSettingsService, json => new
        {
            json.CustomerName,
            json.Subject,
            Url = UserActionsHelper.GetEntityUrl(messageSettingsService, info.Type, json.SubjectId)
        });
    }
}

/// <summary>
/// Keeps the Admin source and the parent's CustomerName, Subject and Url payload, and changes only
/// the notification type.
/// </summary>
public sealed class RoleDeletedUserNotificationModel : RoleAssignedUserNotificationModel
{
    public override UserNotificationType NotificationType => UserNotificationType.RoleDeleted;

    public override NotificationSource Source => NotificationSource.Admin;
}
