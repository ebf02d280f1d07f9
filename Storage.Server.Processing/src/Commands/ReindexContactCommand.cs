/*
 * Rebuilds the contact search index from scratch. The index is dropped and recreated, then users
 * are read in offset pages of 100. The contacts linked to each page are published together in one
 * IndexingContactMessage, and the loop ends at the first empty page.
 */
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Auth.Entities;
using Storage.Server.Dal.Contacts;
using Storage.Server.Services.Impl.Searcher;

namespace Storage.Server.Processing.Commands;

public sealed class ReindexContactCommand : ICommand
{
    #region Injects

    private readonly IUserRepository _userRepository;
    private readonly IContactsIndexingService _searchContactsService;
    private readonly IContactRepository _contactRepository;
    private readonly IBusManager _busManager;

    #endregion

    public ReindexContactCommand(IUserRepository userRepository, IContactsIndexingService searchContactsService,
        IContactRepository contactRepository, ISingleRmqBus bus)
    {
        _userRepository = userRepository;
        _searchContactsService = searchContactsService;
        _contactRepository = contactRepository;
        _busManager = bus;
    }

    #region ICommand Members

    public void Execute()
    {
        _searchContactsService.DropAndCreate();
        // Blocks this thread for 2000 ms between recreating the index and publishing the first
        // batch.
        Task.Delay(2000).Wait();

        int offset = 0, count = 100;
        UserListConditions filter = new UserListConditions
        {
            Count = count,
            Offset = offset
        };
        var users = _userRepository.Get(filter);

        while (users.FastAny())
        {
            // Users without a linked contact are left out, so a page can yield fewer contact ids
            // than users.
            var contactIds = users.Where(u => u.ContactId != null).Select(x => x.ContactId.Value).ToList();
            var contacts = _contactRepository.Get(contactIds);
            _busManager.Publish(new IndexingContactMessage
            {
                Contacts = contacts
            });

            // Offsets run 0, 100, 200 and so on, and a new filter is built for each page.
            offset += count;
            filter = new UserListConditions
            {
                Count = count,
                Offset = offset
            };
            users = _userRepository.Get(filter);
        }
    }

    public void Dispose()
    {
    }

    #endregion
}
