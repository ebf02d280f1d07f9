/*
 * Rebuilds the document search index by reading documents in pages of 100 and publishing one
 * IndexingDocumentMessage per document. The indexing itself happens wherever those messages are
 * consumed.
 */
using System.Threading;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Contracts.Contacts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Contacts;

namespace Storage.Server.Processing.Handlers;

public sealed class ReindexDocumentsMessageHandler : IMessageHandler<ReindexDocumentsMessage>
{
   private readonly ISearchDocumentService _searchDocumentService;
   private readonly IDocumentRepository _documentRepository;
   private readonly IBusManager _busManager;

   public ReindexDocumentsMessageHandler(ISearchDocumentService searchDocumentService, IDocumentRepository documentRepository, ISingleRmqBus bus)
   {
      _searchDocumentService = searchDocumentService;
      _documentRepository = documentRepository;
      _busManager = bus;
   }

   public void Handle(ReindexDocumentsMessage message)
   {
      ArgumentNullException.ThrowIfNull(message);
      // DropOld recreates the index and waits five seconds before any page is read.
      if (message.DropOld)
      {
         _searchDocumentService.DropAndCreate();
         Thread.Sleep(5000);
      }
      long offset = 0;
      long maxCount = 100;
      var documents = _documentRepository.GetShort(offset, maxCount);
      while (DiffEntitiesExtensions.FastAny(documents))
      {
         foreach (var document in documents)
         {
            // Documents without an OwnerId are skipped because each indexing message needs a
            // UserId. The offset still advances by the full page size, so a page of 100 with 40
            // ownerless documents moves on to offset 100.
            if (document.OwnerId.HasValue)
            {
               _busManager.Publish(new IndexingDocumentMessage
               {
                  DocumentId = document.Id,
                  UserId = document.OwnerId.Value
               });
            }
         }
         offset += maxCount;
         documents = _documentRepository.GetShort(offset, maxCount);
      }
   }
}
