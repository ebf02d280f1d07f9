/*
 * Saves bell notifications for email events by passing the message's Items to the bell
 * notification service.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Contracts.Emails;
using Storage.Server.Services.Notifications;

namespace Storage.Server.Processing.Handlers.Notifications
{
    public sealed class EmailBellNotificationHandler : IMessageHandler<EmailBellNotificationMessage>
    {
        private readonly IBellNotificationsService _bellNotificationsService;

        public EmailBellNotificationHandler(IBellNotificationsService bellNotificationsService)
        {
            _bellNotificationsService = bellNotificationsService;
        }

        public void Handle(EmailBellNotificationMessage message)
        {
            // A null message throws here before the service is reached; only Items is forwarded.
            ArgumentNullException.ThrowIfNull(message);

            _bellNotificationsService.SaveEmailNotifications(message.Items);
        }
    }
}
