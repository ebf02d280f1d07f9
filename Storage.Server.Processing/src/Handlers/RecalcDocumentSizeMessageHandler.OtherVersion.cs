/*
 * Recomputes a document's total size as the sum of the sizes of all its versions and stores it. It
 * then publishes a RecalcDirectorySizeMessage for the directory holding the document, the message
 * type that drives the directory recalculation up to the root.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Documents;

namespace Storage.Server.Processing.Handlers;

public sealed class RecalcDocumentSizeMessageHandler : IMessageHandler<RecalcDocumentSizeMessage>
{
    private readonly IDocumentRepository _documentRepository;
    private readonly IDocumentService _documentService;
    private readonly ISingleRmqBus _bus;
    private readonly ILogger _logger;

    public RecalcDocumentSizeMessageHandler(IDocumentRepository documentRepository,
        IDocumentService documentService,
        ILogger <RecalcDocumentSizeMessageHandler> logger,
        ISingleRmqBus bus)
    {
        _documentRepository = documentRepository;
        _documentService = documentService;
        _logger = logger;
        _bus = bus;
    }

    public void Handle(RecalcDocumentSizeMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        var docIds = new List<long>
        {
            message.DocumentId
        };

        var document = _documentService.GetDocuments(docIds).FirstOrDefault();
        // An unknown document is logged and skipped, and no directory recalculation is published
        // for it.
        if (document == null)
        {
            _logger.LogError("document {MessageDocumentId} not found", message.DocumentId);
            return;
        }

        var sizes = _documentRepository.GetVersions(document.Id).Select(f => f.Size).ToList();

        long totalSize = 0;
        // Versions of 100 and 250 bytes give 350. A document with no versions keeps the initial 0
        // and is saved as 0, and its directory is still recalculated.
        if (DiffEntitiesExtensions.FastAny(sizes))
        {
            totalSize = sizes.Sum(f => f);
        }

        document.TotalSize = totalSize;
        _documentRepository.UpdateDocumentSize(document.Id, document.TotalSize);
        var newMessage = new RecalcDirectorySizeMessage
        {
            DirectoryId = document.DirectoryId
        };
        _bus.Publish(newMessage);
    }
}
