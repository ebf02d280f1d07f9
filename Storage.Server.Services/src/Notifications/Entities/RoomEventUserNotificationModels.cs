/*
 * Calendar event notification models under the Calendar source.
 * CalendareEventChancelUserNotificationModel reads UserEventNotificationBaseParameters and passes
 * Subject and Title with no URL. The change and invite variants reuse that Fill, while the
 * reaction variant reads the parameters as a string dictionary and adds SubjectUrl and Status.
 */
using Storage.Server.Common;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;

namespace Storage.Server.Services.Notifications.Entities;

public class CalendareEventChancelUserNotificationModel : UserNotificationModel
{
    public override UserNotificationType NotificationType => UserNotificationType.CalendareEventChancel;

    public override NotificationSource Source => NotificationSource.Calendar;

    public override void Fill(UserNotificationInfo info, Dictionary<long, User> users, IMessageSettingsService messageSettingsService)
    {
        ArgumentNullException.ThrowIfNull(info);

        FillInternal<UserEventNotificationBaseParameters>(info, users, messageSettingsService, json => new
        {
            json.Subject,
            json.Title
        });
    }
}

/// <summary>
/// Overrides the type and repeats the Calendar source; the payload is the parent's Subject and
/// Title.
/// </summary>
public class CalendareEventChangeUserNotificationModel : CalendareEventChancelUserNotificationModel
{
    public override UserNotificationType NotificationType => UserNotificationType.CalendareEventChange;

    public override NotificationSource Source => NotificationSource.Calendar;
}

/// <summary>
/// Inherits the Calendar source from its parent but replaces Fill.
/// </summary>
public sealed class CalendarEventReactionUserNotificationModel : CalendareEventChancelUserNotificationModel
{
    public override UserNotificationType NotificationType => UserNotificationType.CalendarEventReaction;

    public override void Fill(UserNotificationInfo info, Dictionary<long, User> users, IMessageSettingsService messageSettingsService)
    {
        ArgumentNullException.ThrowIfNull(info);

        // The dictionary indexer throws KeyNotFoundException if any of Subject, Title, SubjectUrl
        // or Status is absent, so all four keys must be present for Fill to succeed.
        FillInternal<Dictionary<string, string>>(info, users, messageSettingsService, json => new
        {
            Subject = json["Subject"],
            Title = json["Title"],
            SubjectUrl = json["SubjectUrl"],
            Status = json["Status"]
        });
    }
}

public class CalendareEventInviteUserNotificationModel : CalendareEventChancelUserNotificationModel
{
    public override UserNotificationType NotificationType => UserNotificationType.CalendareEventInvite;

    public override NotificationSource Source => NotificationSource.Calendar;
}
