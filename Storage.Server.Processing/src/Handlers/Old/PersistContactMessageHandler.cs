/*
 * Handles a PersistContact message by saving its contacts to the repository and then indexing the
 * same contacts.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Contacts;
using Storage.Server.Services.Impl.Searcher;

namespace Storage.Server.Processing.Handlers.Old
{
    [MessageRealization("PersistContact", "Сохраняет контакт в БД")]
    public sealed class PersistContactMessageHandler : IMessageHandler<PersistContactMessage>
    {
        private readonly IContactsIndexingService _contactsIndexingService;
        private readonly IContactRepository _contactRepository;

        public PersistContactMessageHandler(IContactsIndexingService contactsIndexingService, IContactRepository contactRepository)
        {
            _contactsIndexingService = contactsIndexingService;
            _contactRepository = contactRepository;
        }

        public void Handle(PersistContactMessage message)
        {
            // Save runs before Index. If Save throws, indexing never happens and the exception
            // reaches the caller.
            _contactRepository.Save(message.Contacts);
            _contactsIndexingService.Index(message.Contacts);
        }
    }
}
