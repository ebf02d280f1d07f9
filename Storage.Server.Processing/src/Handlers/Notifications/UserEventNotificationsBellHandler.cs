/*
 * Saves each incoming bell notification message through the bell notifications service, passing
 * the whole message on unchanged.
 */
using System;
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Services.Messages;
using Storage.Server.Services.Notifications;

namespace Storage.Server.Processing.Handlers.Notifications
{
    public sealed class UserEventNotificationsBellHandler : IMessageHandler<SendNotificationToBellMessage>
    {
        private readonly IBellNotificationsService _bellNotifications;

        public UserEventNotificationsBellHandler(IBellNotificationsService bellNotifications)
        {
            _bellNotifications = bellNotifications;
        }

        public void Handle(SendNotificationToBellMessage message)
        {
            // Unlike the Telegram handler, this handler throws on a null message instead of
            // ignoring it, so the failure reaches the message-handling caller.
            ArgumentNullException.ThrowIfNull(message);

            _bellNotifications.SaveUserEventNotification(message);
        }
    }
}
