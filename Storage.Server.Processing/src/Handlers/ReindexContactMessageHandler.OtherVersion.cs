/*
 * Rebuilds the contacts search index by reading every contact in pages of 100 and publishing each
 * page as one IndexingContactMessage on the bus. The handler only queues the work and indexes
 * nothing itself.
 */
using System.Threading;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Contracts.Contacts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Contacts;
using Storage.Server.Services.Impl.Searcher;

namespace Storage.Server.Processing.Handlers;

public sealed class ReindexContactMessageHandler : IMessageHandler<ReindexContactMessage>
{
   private readonly IUserRepository _userRepository;
   private readonly IContactsIndexingService _searchContactsService;
   private readonly IContactRepository _contactRepository;
   private readonly IBusManager _busManager;

   public ReindexContactMessageHandler(IUserRepository userRepository, IContactsIndexingService searchContactsService, IContactRepository contactRepository, ISingleRmqBus bus)
   {
      _userRepository = userRepository;
      _searchContactsService = searchContactsService;
      _contactRepository = contactRepository;
      _busManager = bus;
   }

   public void Handle(ReindexContactMessage message)
   {
      ArgumentNullException.ThrowIfNull(message);
      // When DropOld is set, the index is dropped and created again, and the thread then pauses
      // five seconds before the first page is read.
      if (message.DropOld)
      {
         _searchContactsService.DropAndCreate();
         Thread.Sleep(5000);
      }
      var offset = 0;
      var maxCount = 100;
      var contactEntries = _contactRepository.GetAll(offset, maxCount);
      while (DiffEntitiesExtensions.FastAny(contactEntries))
      {
         _busManager.Publish(new IndexingContactMessage
         {
            Contacts = contactEntries
         });
         // Offset paging: pages start at 0, 100, 200 and so on, and the loop stops at the first
         // empty page.
         offset += maxCount;
         contactEntries = _contactRepository.GetAll(offset, maxCount);
      }
   }
}
