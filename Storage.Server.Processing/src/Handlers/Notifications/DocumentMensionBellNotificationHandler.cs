/*
 * Forwards each document server action request to the bell notification service, which saves
 * mention notifications from it; the message is passed on as is, with no null check or filtering
 * here.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Services.Notifications;
using Storage.Server.Services.Documents.Entities;

namespace Storage.Server.Processing.Handlers.Notifications
{
    public sealed class DocumentMensionBellNotificationHandler : IMessageHandler<DocumentServerActionRequest>
    {
        private readonly IBellNotificationsService _bellNotifications;

        public DocumentMensionBellNotificationHandler(IBellNotificationsService bellNotifications)
        {
            _bellNotifications = bellNotifications;
        }

        public void Handle(DocumentServerActionRequest message)
        {
            _bellNotifications.SaveDocumentMensionNotifications(message);
        }
    }
}
