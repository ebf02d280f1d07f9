/*
 * Rebuilds the email search index by walking stored email messages in batches of 100 and
 * publishing each batch as one IndexingEmailMessage. The lowest Id of each batch serves as the
 * cursor for the next. A run can start from a given point through LastMessageId and otherwise
 * starts from long.MaxValue. The start, every batch and the end are logged.
 */
using System;
using System.Linq;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Contacts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Emails;
using Storage.Server.Services.Impl.Contacts;

namespace Storage.Server.Processing.Handlers;

public sealed class ReindexEmailMessageHandler : IMessageHandler<ReindexEmailMessage>
{
   private readonly IEmailMessageRepository _emailMessageRepository;
   private readonly ILogger _logger;
   private readonly ISearchEmailService _searchEmailService;
   private readonly IBusManager _busManager;

   public ReindexEmailMessageHandler(IEmailMessageRepository emailMessageRepository, ILoggerFactory factory, ISearchEmailService searchEmailService, ISingleRmqBus bus)
   {
      _emailMessageRepository = emailMessageRepository;
      _logger = factory.CreateLogger<ReindexEmailMessageHandler>();
      _searchEmailService = searchEmailService;
      _busManager = bus;
   }

   public void Handle(ReindexEmailMessage message)
   {
      ArgumentNullException.ThrowIfNull(message);
      _logger.LogInformation("Start reindex email");
      if (message.DropOld)
      {
         _searchEmailService.DropAndCreate();
         System.Threading.Thread.Sleep(5000);
      }
      // Example: with no LastMessageId the first read uses long.MaxValue. If it returns Ids 950
      // down to 851, the next read is made with 851, and the loop ends at the first empty batch.
      var lastMessageId = message.LastMessageId ?? long.MaxValue;
      var messages = _emailMessageRepository.GetAll(lastMessageId, 100);
      if (_logger.IsEnabled(LogLevel.Information)) {
         _logger.LogInformation("Send reindex email: lastId={LastId};Count:{MessagesCount}", lastMessageId, messages.Count);
      }
      while (DiffEntitiesExtensions.FastAny(messages))
      {
         // Unless the request supplies its own Source, Source falls back to a label carrying the
         // cursor used to read this batch.
         _busManager.Publish(new IndexingEmailMessage
         {
            Items = messages,
            Source = message.Source ?? $"ReindexEmailMessageHandler {lastMessageId}"
         });
         lastMessageId = messages.Min(x => x.Id);
         messages = _emailMessageRepository.GetAll(lastMessageId, 100);
         if (_logger.IsEnabled(LogLevel.Information)) {
            _logger.LogInformation("Send reindex email: lastId={LastId};Count:{MessagesCount}", lastMessageId, messages.Count);
         }
      }
      _logger.LogInformation("End reindex email");
   }
}
