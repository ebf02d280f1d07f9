/*
 * Stores and looks up contacts through the contact repository, keeping a contacts search index in
 * step with saves and using that index to narrow text searches. Save writes to the repository
 * first, then indexes, then raises one federation notification per contact. When the in-memory
 * index is chosen at construction, a background task fills it from the whole repository. Search
 * turns a text query into an id list from that index before handing the request to the repository.
 */
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Contacts;
using Storage.Server.Services.Federation;
using Storage.Server.Services.Impl.Searcher;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Services.Impl.Contacts;

/// <summary>
/// Сервис контактов
/// </summary>
public sealed class ContactService : IContactService
{
    private readonly IContactRepository _contactRepository;
    private readonly IContactsIndexingService _indexingService;
    private readonly ILogger _logger;
    private bool _canUserInMemoryIndex;
    private readonly IFederationChangeNotifier _federationChangeNotifier;

    public ContactService(IContactRepository contactRepository, IMessageSettingsService messageSettingsService, IContactsIndexingService indexingService, ILoggerFactory loggerFactory, IFederationChangeNotifier federationChangeNotifier)
    {
        ArgumentNullException.ThrowIfNull(messageSettingsService);
        ArgumentNullException.ThrowIfNull(loggerFactory);

        _contactRepository = contactRepository;
        _federationChangeNotifier = federationChangeNotifier;
        _indexingService = indexingService;
        _logger = loggerFactory.CreateLogger<ContactService>();
        // The in-memory path is taken only when the "canUserInMemoryIndex" setting is empty or
        // whitespace and the indexing service is an IMemoryContactsIndexingService; the flag is
        // set before the background fill starts, so Search may use the index while it is still
        // filling.
        if (string.IsNullOrWhiteSpace(messageSettingsService.GetDefault("canUserInMemoryIndex", string.Empty)) && _indexingService is IMemoryContactsIndexingService)
        {
            _canUserInMemoryIndex = true;
            Task.Factory.StartNew(IndexingInMemory, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
        }
        else
        {
            _canUserInMemoryIndex = false;
        }
    }

    /// <summary>
    /// Reads the repository in pages of 1000 and indexes each page, stopping at the first empty
    /// page; with 2500 contacts it reads offsets 0, 1000 and 2000 (500 items), then 3000 returns
    /// nothing and the loop ends.
    /// </summary>
    private void IndexingInMemory()
    {
        var offset = 0L;
        var range = 1000;
        var items = _contactRepository.GetAll(offset, range);
        while (items.Count > 0)
        {
            _indexingService.Index(items);
            offset += range;
            items = _contactRepository.GetAll(offset, range);
        }
        GC.Collect(2, GCCollectionMode.Forced);
        _canUserInMemoryIndex = true;
    }

    /// <inheritdoc />
    public List<Contact> GetByIds(List<long> ids, ISessionContext sessionContext = null)
    {
        return _contactRepository.Get(ids, sessionContext);
    }

    public void UpdateAvatar(long id, long? imageId)
    {
        _contactRepository.UpdateAvatar(id, imageId);
    }

    /// <inheritdoc />
    public List<Contact> Save(List<Contact> items)
    {
        // The repository save comes first; an indexing failure afterwards is only logged, so the
        // contacts stay saved even when the search index misses them.
        _contactRepository.Save(items);
        try
        {
            _indexingService.Index(items);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка индексации контактов в поиске, контакты сохранены: {Count}; {Message}", items?.Count ?? 0, ex.Message);
        }

        // Each saved contact raises its own federation notification by id, whether or not indexing
        // succeeded.
        foreach (var c in items)
        {
            _federationChangeNotifier.ContactSaved(c.Id);
        }

        return items;
    }

    /// <inheritdoc />
    public List<Contact> Search(ContactSearchRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The index is consulted only for a non-blank query when the in-memory flag is on and the
        // caller gave no ids; otherwise the request goes to the repository unchanged.
        if (!string.IsNullOrWhiteSpace(request.Query) && _canUserInMemoryIndex && !request.Ids.FastAny())
        {
            string query = request.Query;
            var ids = _indexingService.Search(query);
            if (ids.FastAny())
            {
                // On hits the request object itself is changed: the text query is cleared and the
                // ids found replace it, so the repository searches by ids only.
                request.Query = null;
                request.Ids = ids;
            }
            else if (request.Query.Length > 2)
            {
                // With no hits and a query longer than two characters, the text is passed through
                // EngToRusConverter.ConvertToRu and searched again only if the conversion changed
                // it; with no hits either way the original query is left for the repository.
                query = EngToRusConverter.ConvertToRu(query);
                if (query != request.Query)
                {
                    ids = _indexingService.Search(query);
                    if (ids.FastAny())
                    {
                        request.Query = null;
                        request.Ids = ids;
                    }
                }
            }
        }

        return _contactRepository.Search(request);

    }

    public Contact GetByPhone(string phone)
    {
        return _contactRepository.GetByPhone(phone);
    }

    public Contact GetByEmail(string email)
    {
        return _contactRepository.GetByEmail(email);
    }

    /// <inheritdoc />
    public string GetNewJidNumber()
    {
        return _contactRepository.GetNewJidNumber();
    }

    /// <inheritdoc />
    public Contact GetById(long id, ISessionContext sessionContext = null)
    {
        return _contactRepository.Get(id, sessionContext);
    }

    /// <inheritdoc />
    public void Union(long id, long deleteId)
    {
        _contactRepository.Union(id, deleteId);
    }
}
