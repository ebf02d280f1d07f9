/*
 * Rebuilds the contacts search index by reading every contact in pages of 100 and publishing each
 * page as one IndexingContactMessage. When DropOld is set, the index is dropped and recreated
 * first, and the thread pauses five seconds before any page is read.
 */
using System;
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

/// <summary>
/// Обработка сообщений на переиндексацию контактов
/// </summary>
public sealed class ReindexContactMessageHandler : IMessageHandler<ReindexContactMessage>
{
    private readonly IUserRepository _userRepository;
    private readonly IContactsIndexingService _searchContactsService;
    private readonly IContactRepository _contactRepository;
    private readonly IBusManager _busManager;

    /// <summary>
    /// Конструктор
    /// </summary>
    public ReindexContactMessageHandler(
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

    /// <inheritdoc />
    public void Handle(ReindexContactMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        if (message.DropOld)
        {
            _searchContactsService.DropAndCreate();

            //Делаем задержку, для того чтобы в партиции все нормально установилось
            Thread.Sleep(5000);
        }

        var idx = 0;
        const int count = 100;
        var contacts = _contactRepository.GetAll(idx, count);

        // Offset paging: pages are read at 0, 100, 200 and onward until a page comes back empty.
        // With 250 contacts, three messages are published and a fourth query at offset 300 ends
        // the loop. A short page does not stop it early.
        while (contacts.FastAny())
        {
            _busManager.Publish(new IndexingContactMessage { Contacts = contacts });
            idx += count;
            contacts = _contactRepository.GetAll(idx, count);
        }
    }
}
