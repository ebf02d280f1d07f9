using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.ChatServer.Messages;
using Storage.Server.ChatServer.Services;

namespace Storage.Server.ChatServer.Handlers;

/// <summary>
/// Takes the document events that a chat server publishes on the bus and hands them to the
/// clients of this server that have the document open (<see cref="IDocumentSyncService.Notify"/>
/// skips the events this server published itself).
/// </summary>
public sealed class WssDocumentNotificationMessageHandler : IMessageHandler<WssDocumentNotificationMessage>
{
    private readonly IDocumentSyncService _documentSyncService;

    public WssDocumentNotificationMessageHandler(IDocumentSyncService documentSyncService)
    {
        _documentSyncService = documentSyncService;
    }

    /// <inheritdoc />
    public void Handle(WssDocumentNotificationMessage message)
    {
        _documentSyncService.Notify(message);
    }
}
