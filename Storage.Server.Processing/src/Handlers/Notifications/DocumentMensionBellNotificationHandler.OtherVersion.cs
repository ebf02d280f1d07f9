/*
 * Passes a document-comment mention request straight to the bell notification service, which saves
 * the mention notifications.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Dal.Documents.Filters;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Notifications;

namespace Storage.Server.Processing.Handlers.Notifications;

#pragma warning disable CS1591

/// <summary>
/// Обработчик ассинхронного событtия отправки напомнаний упоминания в комментариях
/// </summary>
public sealed class DocumentMensionBellNotificationHandler : IMessageHandler<DocumentServerActionRequest>
{
    private readonly IBellNotificationsService _bellNotifications;

    public DocumentMensionBellNotificationHandler(IBellNotificationsService bellNotifications)
    {
        _bellNotifications = bellNotifications;
    }

    public void Handle(DocumentServerActionRequest message)
    {
        // The message is forwarded unchanged, with no null check or filtering of its own.
        _bellNotifications.SaveDocumentMensionNotifications(message);
    }
}
