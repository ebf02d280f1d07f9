/*
 * Recomputes a document's total size as the sum of its version sizes, stores that total, then asks
 * for the containing directory to be recalculated. The directory message is published on every
 * run, whether or not the total changed, and that message starts the directory size chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;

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

    public RecalcDocumentSizeMessageHandler(
        IDocumentRepository documentRepository,
        IDocumentService documentService,
        ILogger<RecalcDocumentSizeMessageHandler> logger,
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

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Try recalc document size for documentId: {DocId}", message.DocumentId);
        }

        var ids = new List<long> { message.DocumentId };
        // The document is looked up through the service with a one-element id list. An unknown id
        // logs an error and ends without publishing anything.
        var doc = _documentService.GetDocuments(ids).FirstOrDefault();
        if (doc == null)
        {
            _logger.LogError("document {MessageDocumentId} not found", message.DocumentId);
            return;
        }

        var sizes = _documentRepository.GetVersions(doc.Id).Select(f => f.Size).ToList();
        long total = 0;
        // With no versions the total stays 0; versions sized 10, 20 and 5 give 35.
        if (sizes.FastAny())
        {
            total = sizes.Sum(f => f);
        }

        doc.TotalSize = total;
        _documentRepository.UpdateDocumentSize(doc.Id, doc.TotalSize);

        _bus.Publish(new RecalcDirectorySizeMessage { DirectoryId = doc.DirectoryId });
    }
}
