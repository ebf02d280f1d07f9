/*
 * Notification models for new mail under the Mail source. The important variant changes only
 * NotificationType and shares the same subject-and-URL payload.
 */
using Storage.Server.Common;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;

namespace Storage.Server.Services.Notifications.Entities;

public class NewEmailMessageUserNotificationModel : UserNotificationModel
{
    public override UserNotificationType NotificationType => UserNotificationType.NewEmailMessage;

    public override NotificationSource Source => NotificationSource.Mail;

    public override void Fill(UserNotificationInfo info, Dictionary<long, User> users, IMessageSettingsService messageSettingsService)
    {
        ArgumentNullException.ThrowIfNull(info);

        FillInternal<UserNotificationParametersBase>(info, users, messageSettingsService, json =>
        {
            // With no SubjectId the link falls back to the inbox. Otherwise, for a MailUrl setting
            // B and a SubjectId of 42, Url becomes B/message/42.
            var messageUrl = json.SubjectId == null
                ? $"{messageSettingsService.GetByKey(MessageKeys.MailUrl)}/inbox"
                : $"{messageSettingsService.GetByKey(MessageKeys.MailUrl)}/message/{json.SubjectId.Value}";

            return new
            {
                json.Subject,
                Url = messageUrl
            };
        });
    }
}

/// <summary>
/// Inherits Fill and the Mail source, so its payload matches an ordinary new-message notification.
/// </summary>
public sealed class ImportantNewEmailMessageUserNotificationModel : NewEmailMessageUserNotificationModel
{
    public override UserNotificationType NotificationType => UserNotificationType.ImportantNewEmailMessage;
}
