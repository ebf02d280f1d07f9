/*
 * Handles a directory expiration notice by finding which of the directory's documents and
 * subdirectories have a timestamp on the notification day. It writes their ids and names back into
 * the message and saves a bell notification only when at least one item matches.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Notifications;

namespace Storage.Server.Processing.Handlers.Notifications;

/// <summary>Обработчик уведомлений об истечении срока действия папки</summary>
public sealed class DirectoryExpirationNotificationMessageHandler : IMessageHandler<DirectoryExpirationNotificationMessage>
{
    private readonly IBellNotificationsService _bellNotifications;
    private readonly IDocumentService _documentService;
    private readonly IDocumentRepository _documentRepository;

    /// <summary>Инициализирует экземпляр <see cref="DirectoryExpirationNotificationMessageHandler"/></summary>
    public DirectoryExpirationNotificationMessageHandler(IBellNotificationsService bellNotifications, IDocumentService documentService, IDocumentRepository documentRepository)
    {
        _bellNotifications = bellNotifications;
        _documentService = documentService;
        _documentRepository = documentRepository;
    }

    /// <see cref="IMessageHandler{TMessage}"/>
    public void Handle(DirectoryExpirationNotificationMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // Documents come from the repository and subdirectories from the document service. The
        // IsProcessingAction flag is set on that request.
        var docs = _documentRepository.GetShort(message.DirectoryId);
        var dirs = _documentService.GetSubDirectory(new DocumentDirectoryRequest()
        {
            Id = message.DirectoryId,
            IsProcessingAction = true
        });

        // Only calendar dates are compared, so a timestamp of 23:59 on the notification day
        // matches and 00:00 on the next day does not. A null Timestamp never matches.
        var expirationDocs = docs.Where(d => d.Timestamp?.Date == message.NotificationDate.Date).ToList();
        var expirationDirs = dirs.Where(d => d.Timestamp?.Date == message.NotificationDate.Date).ToList();
        
        message.ExpiringDocumentIds = expirationDocs.Select(d => d.Id).ToArray();
        message.ExpiringDirectoryIds = expirationDirs.Select(d => d.Id).ToArray();
        // Names are listed with all documents first, then all directories, each group in the order
        // the sources returned it.
        message.ExpiringItemNames = expirationDocs.Select(d => d.Name).Concat(expirationDirs.Select(d => d.Name)).ToArray();
        
        // With nothing expiring on that day, no bell notification is saved, although the message's
        // lists have already been overwritten with empty arrays.
        if (message.ExpiringDirectoryIds.Count == 0 && message.ExpiringDocumentIds.Count == 0)
        {
            return;
        }
        
        _bellNotifications.SaveDirectoryExpirationNotification(message);
    }
}
