/*
 * Hands each event notification message, unchanged and without a null check, to the bell
 * notification service to save event bell notifications.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Services.Notifications;
using Storage.Server.Services.Messages;

namespace Storage.Server.Processing.Handlers.Notifications
{
    public sealed class EventBellNotificationsHandler : IMessageHandler<SendEventNotificationMessage>
    {
        private readonly IBellNotificationsService _bellNotifications;

        public EventBellNotificationsHandler(IBellNotificationsService bellNotifications)
        {
            _bellNotifications = bellNotifications;
        }

        public void Handle(SendEventNotificationMessage message)
        {
            _bellNotifications.SaveEventNotifications(message);
        }
    }
}
