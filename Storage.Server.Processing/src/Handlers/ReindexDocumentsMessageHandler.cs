/*
 * Queues reindexing of all documents. After an optional drop and recreate of the search index with
 * a five-second pause, it reads documents in pages of 100. It publishes one
 * IndexingDocumentMessage for each document that has an owner.
 */
using System;
using System.Threading;

using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;

using Storage.Server.Contracts.Contacts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Contacts;

namespace Storage.Server.Processing.Handlers;

/// <summary>
/// Обработка сообщений на переиндексацию документов.
/// </summary>
public sealed class ReindexDocumentsMessageHandler : IMessageHandler<ReindexDocumentsMessage>
{
    private readonly ISearchDocumentService _searchDocumentService;
    private readonly IDocumentRepository _documentRepository;
    private readonly IBusManager _busManager;

    /// <summary>
    /// Конструктор
    /// </summary>
    public ReindexDocumentsMessageHandler(
        ISearchDocumentService searchDocumentService,
        IDocumentRepository documentRepository, ISingleRmqBus bus)
    {
        _searchDocumentService = searchDocumentService;
        _documentRepository = documentRepository;
        _busManager = bus;
    }

    /// <inheritdoc />
    public void Handle(ReindexDocumentsMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        if (message.DropOld)
        {
            _searchDocumentService.DropAndCreate();

            //Делаем задержку, для того чтобы в партиции все нормально установилось
            Thread.Sleep(5000);
        }

        long idx = 0;
        const long count = 100;
        var docs = _documentRepository.GetShort(idx, count);
        // Same offset paging as the contact reindex: with 250 documents, pages start at 0, 100 and
        // 200, and the empty page at 300 ends the loop.
        while (docs.FastAny())
        {
            foreach (var doc in docs)
            {
                // Documents without an OwnerId are skipped but still count toward the offset,
                // since idx advances by the full page size.
                if (doc.OwnerId.HasValue)
                {
                    // The message carries only the document id and its owner id, not the document
                    // itself.
                    _busManager.Publish(new IndexingDocumentMessage
                    {
                        DocumentId = doc.Id,
                        UserId = doc.OwnerId.Value
                    });
                }
            }

            idx += count;
            docs = _documentRepository.GetShort(idx, count);
        }
    }
}
