using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.ChatServer.Services;
using Storage.Server.Contracts.Messages;

namespace Storage.Server.ChatServer.Handlers;

/// <summary>
/// Takes the access change that the document services publish on the bus and tells the user's open
/// editor sessions on this server (<see cref="IDocumentSyncService.InterruptAccess"/>).
/// </summary>
public sealed class DocumentAccessChangedMessageHandler : IMessageHandler<DocumentAccessChangedMessage>
{
    private readonly IDocumentSyncService _documentSyncService;

    public DocumentAccessChangedMessageHandler(IDocumentSyncService documentSyncService)
    {
        _documentSyncService = documentSyncService;
    }

    /// <inheritdoc />
    public void Handle(DocumentAccessChangedMessage message)
    {
        _documentSyncService.InterruptAccess(message);
    }
}
