/*
 * Saves bell notifications for the items of an email notification message about document access
 * rights being added.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Contracts.Emails;
using Storage.Server.Services.Notifications;

namespace Storage.Server.Processing.Handlers.Notifications;

#pragma warning disable CS1591

/// <summary>
/// Обработчик колокольчика на сообщение о отправке email уведомлений о добавлении прав на документ.
/// </summary>
public sealed class EmailBellNotificationHandler : IMessageHandler<EmailBellNotificationMessage>
{
    private readonly IBellNotificationsService _bellNotificationsService;

    public EmailBellNotificationHandler(IBellNotificationsService bellNotificationsService)
    {
        _bellNotificationsService = bellNotificationsService;
    }

    public void Handle(EmailBellNotificationMessage message)
    {
        // A null message fails fast; only its Items are passed on.
        ArgumentNullException.ThrowIfNull(message);
        _bellNotificationsService.SaveEmailNotifications(message.Items);
    }
}
