/*
 * Recreates the contacts search index, then queues every user's linked contact for indexing. Users
 * are read by offset in pages of 100, and each page produces one IndexingContactMessage carrying
 * the contacts loaded for that page.
 */
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Auth.Entities;
using Storage.Server.Dal.Contacts;
using Storage.Server.Services.Impl.Searcher;

namespace Storage.Server.Processing.Commands
{
    // ReSharper disable once UnusedType.Global
    //it is used via reflection
	public sealed class ReindexContactCommand : ICommand
	{
		private readonly IUserRepository _userRepository;
		private readonly IContactsIndexingService _searchContactsService;
		private readonly IContactRepository _contactRepository;
        private readonly IBusManager _busManager;
		public ReindexContactCommand(
            IUserRepository userRepository, 
			IContactsIndexingService searchContactsService, 
			IContactRepository contactRepository, 
            ISingleRmqBus bus)
		{
			_userRepository = userRepository;
			_searchContactsService = searchContactsService;
			_contactRepository = contactRepository;
            _busManager = bus;
        }
		public void Execute()
		{
			_searchContactsService.DropAndCreate();
			// Blocks two seconds after recreating the index before the first message is published.
			Task.Delay(2000).Wait();
			int offset = 0;
			int count = 100;
			UserListConditions cond = new UserListConditions { Count = count, Offset = offset };
			var users = _userRepository.Get(cond);
			while (users.FastAny())
			{
				// Users without a ContactId are left out, so a page can yield fewer contacts than
				// users.
				var contactIds = users.Where(u=>u.ContactId.HasValue).Select(x => x.ContactId.Value).ToList();
				var contacts = _contactRepository.Get(contactIds);
                _busManager.Publish(new IndexingContactMessage { Contacts = contacts });
				// Offset moves by the page size; with 250 users the pages are 100, 100, 50, then
				// an empty read ends the loop.
				offset += count;
				cond = new UserListConditions { Count = count, Offset = offset };
				users = _userRepository.Get(cond);
			}
		}

        public void Dispose()
        {
        }
    }
}
