/*
 * Finds items in a directory whose timestamp falls on the notification date and saves a bell
 * notification for them. Handle reads the directory's documents and its subdirectories and keeps
 * those whose Timestamp date equals the date of NotificationDate. It writes their ids and names
 * back onto the incoming message and passes that same message to the bell notification service.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Contracts.Messages;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Notifications;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Dal.Files;

namespace Storage.Server.Processing.Handlers.Notifications
{
    public sealed class DirectoryExpirationNotificationMessageHandler : IMessageHandler<DirectoryExpirationNotificationMessage>
    {
        private readonly IBellNotificationsService _bellNotifications;
        private readonly IDocumentService _documentService;
        private readonly IDocumentRepository _documentRepository;

        public DirectoryExpirationNotificationMessageHandler(IBellNotificationsService bellNotifications, IDocumentService documentService, IDocumentRepository documentRepository)
        {
            _bellNotifications = bellNotifications;
            _documentService = documentService;
            _documentRepository = documentRepository;
        }

        public void Handle(DirectoryExpirationNotificationMessage message)
        {
            ArgumentNullException.ThrowIfNull(message);

            var allDocuments = _documentRepository.GetShort(message.DirectoryId);
            var allDirectories = _documentService.GetSubDirectory(new DocumentDirectoryRequest()
            {
                Id = message.DirectoryId,
                IsProcessingAction = true,
            });
            
            // Only calendar dates are compared, so any time of day matches; items with a null
            // Timestamp yield null and never match.
            var expiringDocuments = allDocuments
                .Where(d => d.Timestamp?.Date == message.NotificationDate.Date)
                .ToList();
            
            var expiringDirectories = allDirectories
                .Where(d => d.Timestamp?.Date == message.NotificationDate.Date)
                .ToList();

            message.ExpiringDocumentIds = expiringDocuments.Select(d => d.Id).ToArray();
            message.ExpiringDirectoryIds = expiringDirectories.Select(d => d.Id).ToArray();
            // Names list the documents first, then the directories, each in the order its source
            // returned them.
            message.ExpiringItemNames = expiringDocuments.Select(d => d.Name)
                .Concat(expiringDirectories.Select(d=>d.Name))
                .ToArray();
            
            // The message is already filled in at this point, but nothing is saved when neither
            // documents nor directories expire.
            if (message.ExpiringDirectoryIds.Count == 0 && message.ExpiringDocumentIds.Count == 0)
            {
                return;
            }
            
            _bellNotifications.SaveDirectoryExpirationNotification(message);
        }
    }
}
